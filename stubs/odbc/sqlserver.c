/*
 * Stand-in for the "SQL Server" ODBC driver, which these machines lack, as a unixODBC driver. It
 * does only what SqlEnumerator asks of it: the network browse of SQLBrowseConnect. The real driver
 * asks the network's SQL Server Browser services; this one reads the server names, one a line,
 * from the file named by the environment variable SQL_NETWORK_SERVERS (no file: no servers).
 * The answer follows ODBC's rules: "SERVER:Server={a,b,...}" with SQL_NEED_DATA, at most the
 * buffer's size less one characters of it, and the whole length in *outLength.
 */
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sql.h>

SQLRETURN SQL_API SQLAllocHandle(SQLSMALLINT type, SQLHANDLE input, SQLHANDLE *output)
{
	*output = malloc(1);
	return *output ? SQL_SUCCESS : SQL_ERROR;
}

SQLRETURN SQL_API SQLFreeHandle(SQLSMALLINT type, SQLHANDLE handle)
{
	free(handle);
	return SQL_SUCCESS;
}

SQLRETURN SQL_API SQLSetEnvAttr(SQLHENV env, SQLINTEGER attribute, SQLPOINTER value, SQLINTEGER length)
{
	return SQL_SUCCESS;
}

SQLRETURN SQL_API SQLDisconnect(SQLHDBC dbc)
{
	return SQL_SUCCESS;
}

SQLRETURN SQL_API SQLBrowseConnect(SQLHDBC dbc, SQLCHAR *in, SQLSMALLINT inLength, SQLCHAR *out, SQLSMALLINT outMax, SQLSMALLINT *outLength)
{
	char line[256], *list = NULL;
	size_t size = 0;
	FILE *answer = open_memstream(&list, &size);
	const char *path = getenv("SQL_NETWORK_SERVERS");
	FILE *servers = path ? fopen(path, "r") : NULL;
	int first = 1;

	fputs("SERVER:Server={", answer);
	while (servers && fgets(line, sizeof line, servers))
	{
		line[strcspn(line, "\r\n")] = '\0';
		if (*line)
		{
			fprintf(answer, first ? "%s" : ",%s", line);
			first = 0;
		}
	}
	fputc('}', answer);
	fclose(answer);
	if (servers)
		fclose(servers);

	if (out && outMax > 0)
		snprintf((char *)out, outMax, "%s", list);
	if (outLength)
		*outLength = (SQLSMALLINT)size;
	free(list);
	return SQL_NEED_DATA;
}
