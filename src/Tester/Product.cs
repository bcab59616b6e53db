/*
 * Wraps one Windows Installer product code and queries its properties, component paths, feature
 * state and product state through MsiInterop, always passing the code in braced "B" form.
 * FindRelatedProducts lists the products sharing an upgrade code by calling the enumeration with
 * rising indexes until it stops returning success.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace Brarebex.NoSpamProxy.Setup.Tester
{
	public class Product
	{
		private readonly Guid _ProductCode;

		public string InstallationDirectory => GetPropertyValue("InstallLocation");

		/// <summary>
		/// The install state is the call's return value, and the path is whatever the call wrote
		/// into the buffer. No retry happens here.
		/// </summary>
		public string GetComponentPath(Guid componentId, out MsiInstallState installState)
		{
			var sb = new StringBuilder(260);
			uint capacity = (uint) sb.Capacity;

			installState = MsiInterop.MsiGetComponentPath(_ProductCode.ToString("B"), componentId.ToString("B"), sb, ref capacity);
			return sb.ToString();
		}

		/// <summary>
		/// Throws ProductAccessFailedException if the property cannot be read, or a FormatException
		/// if the text is not a valid version.
		/// </summary>
		public Version Version => new Version(GetPropertyValue("VersionString"));

		public string Name => GetPropertyValue("ProductName");

		public MsiInstallState GetFeatureState(string featureId)
		{
			return MsiInterop.MsiQueryFeatureState(_ProductCode.ToString("B"), featureId);
		}

		public ProductState ProductState
		{
			get
			{
				MsiInstallState installState = MsiInterop.MsiQueryProductState(_ProductCode.ToString("B"));

				// Only Local and Default count as installed; any other state maps to None.
				if (installState == MsiInstallState.Local ||
				    installState == MsiInstallState.Default)
					return ProductState.Installed;
				return ProductState.None;
			}
		}

		private string GetPropertyValue(string propertyName)
		{
			var sb = new StringBuilder(256);
			uint capacity = (uint) sb.Capacity;

			var error = MsiInterop.MsiGetProductInfo(_ProductCode.ToString("B"), propertyName, sb, ref capacity);
			// On MoreData, capacity holds the needed length without the terminator, so one is
			// added before a single retry. For a 300-character value the buffer grows to 301.
			if (error == MsiError.MoreData)
			{
				capacity++;
				sb.EnsureCapacity((int) capacity);
				error = MsiInterop.MsiGetProductInfo(_ProductCode.ToString("B"), propertyName, sb, ref capacity);
			}

			CheckMethodResult(error);
			// Trims the builder to the length reported by the last call.
			sb.Length = (int) capacity;
			return sb.ToString();
		}

		public Product(Guid productCode)
		{
			_ProductCode = productCode;
		}

		public static IEnumerable<Product> FindRelatedProducts(Guid upgradeCode)
		{
			// 39 characters fit a braced 38-character GUID plus its terminator.
			var sb = new StringBuilder(39);
			uint index = 0;
			MsiError returnValue;
			do
			{
				returnValue = MsiInterop.MsiEnumRelatedProducts(upgradeCode.ToString("B"), 0, index, sb);
				if (returnValue == MsiError.Success)
				{
					yield return new Product(Guid.Parse(sb.ToString()));
				}

				index++;
			} while (returnValue == MsiError.Success);

			// Products found before a failure have already been yielded when this throws.
			// NoMoreItems is the normal end.
			if (returnValue != MsiError.NoMoreItems)
			{
				throw new ProductAccessFailedException($"Could enumerate products for upgrade code {upgradeCode}. Error: {returnValue}");
			}
		}

		private void CheckMethodResult(MsiError error)
		{
			if (error != MsiError.Success)
			{
				throw new ProductAccessFailedException($"Could access product {_ProductCode}. Error: {error}");
			}
		}
	}
}
