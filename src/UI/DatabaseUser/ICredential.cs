/*
 * A login's name and password; a missing name means Windows authentication.
 */
namespace Brarebex.NoSpamProxy.Setup.UI.DatabaseUser
{
    public interface ICredential
    {
        string? Username { get; }

        string? Password { get; }
    }
}
