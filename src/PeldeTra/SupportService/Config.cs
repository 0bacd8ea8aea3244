/*
 * Exposes the application's settings as typed static properties that read the app settings section
 * on every access, with no caching. Each property passes its key to a private getter. The numeric
 * and boolean getters call GetString first, so a missing key and an unparsable value both surface
 * as an ApplicationException naming the key, thrown when the property is read rather than at
 * startup.
 */
using System;
using System.Configuration;
using System.Globalization;

namespace PeldeTra.SupportService
{
  public static class Config
  {
    // The DB_* settings are used to configure the dal
    public static int DB_TIMEOUT_DEFAULT { get { return GetInt32("DB_TIMEOUT_DEFAULT"); } }

    // this config is used by the logging module
    public static string LOG4NET_CONFIG_PATH { get { return GetString("LOG4NET_CONFIG_PATH"); } }
    public static string LOG4NET_OUTPUT_PATH { get { return GetString("LOG4NET_OUTPUT_PATH"); } }

    // These settings configure the client IP white list
    public static string WHITE_LIST_IPS { get { return GetString("WHITE_LIST_IPS"); } }

    // These settings configure the support service
    public static int SM_DAILY_SALES_UPPER_LIMIT { get { return GetInt32("SM_DAILY_SALES_UPPER_LIMIT"); } }
    public static string SM_DATE_FORMAT { get { return GetString("SM_DATE_FORMAT"); } }
    public static string SM_DATETIME_FORMAT { get { return GetString("SM_DATETIME_FORMAT"); } }
    public static string SM_GUID_FORMAT { get { return GetString("SM_GUID_FORMAT"); } }

    public static string DS_CLIENT_VERSION { get { return GetString("DS_CLIENT_VERSION"); } }
    public static byte DS_NEW_STORE_VATSTATE_ENUM { get { return GetByte("DS_NEW_STORE_VATSTATE_ENUM"); } }
    public static string DS_NEW_STORE_CREATED_BY { get { return GetString("DS_NEW_STORE_CREATED_BY"); } }
    public static string DS_NEW_TERMINAL_TERMINAL_MODEL { get { return GetString("DS_NEW_TERMINAL_TERMINAL_MODEL"); } }
    public static string DS_NEW_USER_PROVIDER_CODE { get { return GetString("DS_NEW_USER_PROVIDER_CODE"); } }
    public static string DS_NEW_USER_USERLEVEL { get { return GetString("DS_NEW_USER_USERLEVEL"); } }

    /// <summary>
    /// Only an absent key throws; an empty value counts as present and is returned as is.
    /// </summary>
    private static string GetString(string key)
    {
      string value = ConfigurationManager.AppSettings[key];
      if (value == null) throw new ApplicationException("Configuration Error: the \"" + key + "\" setting is missing");
      return value;
    }

    private static int GetInt32(string key)
    {
      int result;
      // NumberStyles.Any with the invariant culture accepts surrounding whitespace, a sign,
      // thousands separators and a decimal point as long as the value is whole, so "1,000" yields
      // 1000 while "12.5" fails and throws.
      if (!int.TryParse(GetString(key), NumberStyles.Any, CultureInfo.InvariantCulture, out result))
        throw new ApplicationException("Configuration Error: the \"" + key + "\" setting is invalid or missing");
      return result;
    }

    private static byte GetByte(string key)
    {
      byte result;
      // Only whole values from 0 to 255 parse; "300" or "-1" makes the getter throw, so
      // DS_NEW_STORE_VATSTATE_ENUM must fit that range.
      if (!byte.TryParse(GetString(key), NumberStyles.Any, CultureInfo.InvariantCulture, out result))
        throw new ApplicationException("Configuration Error: the \"" + key + "\" setting is invalid or missing");
      return result;
    }

    private static double GetDouble(string key)
    {
      double result;
      if (!double.TryParse(GetString(key), NumberStyles.Any, CultureInfo.InvariantCulture, out result))
        throw new ApplicationException("Configuration Error: the \"" + key + "\" setting is invalid or missing");
      return result;
    }

    private static bool GetBool(string key)
    {
      bool result;
      // bool.TryParse accepts only "true" or "false", ignoring case and surrounding whitespace;
      // "1" or "yes" throw.
      if (!bool.TryParse(GetString(key), out result))
        throw new ApplicationException("Configuration Error: the \"" + key + "\" setting is invalid or missing");
      return result;
    }
  }
}
