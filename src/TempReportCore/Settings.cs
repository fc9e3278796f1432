/*
 * Exposes named application settings as static properties. Each getter and setter forwards to
 * UserSettings under a string key identical to the property name. Nothing is cached here, so each
 * read and write reaches UserSettings at the moment of access, and a value just set is what the
 * next get asks for. String, bool and DateTime entries each use a matching UserSettings getter,
 * while every setter calls an overload of set. Five string entries pass an extra true argument on
 * both sides.
 */
using System;
using TempReport.API.PlugIns;

namespace TempReportCore
{
    /// <summary>
    /// Custom setting are used to setup more platform dependent code.
    /// </summary>
    public static class Settings
    {

        /// <summary>
        /// The MQTT entries are plain strings read with the one-argument getString, so no default
        /// is supplied here. What a missing key yields is decided inside UserSettings.
        /// </summary>
        public static string MQTTTopic
        {
            get
            {
                return UserSettings.getString("MQTTTopic");
            }
            set
            {
                // The value is forwarded as given, including null or empty, with no trimming or
                // format check. Callers must validate before assigning.
                UserSettings.set("MQTTTopic", value);
            }
        }

        public static string MQTTClient
        {
            get
            {
                return UserSettings.getString("MQTTClient");
            }
            set
            {
                UserSettings.set("MQTTClient", value);
            }
        }

        public static string MQTTUsername
        {
            get
            {
                return UserSettings.getString("MQTTUsername");
            }
            set
            {
                UserSettings.set("MQTTUsername", value);
            }
        }

        /// <summary>
        /// Unlike its MQTT neighbours, both accessors pass true as the last argument, and the
        /// getter also passes null in the middle position. The getter and setter use the same flag,
        /// and any change to one side should be matched on the other.
        /// </summary>
        public static string MQTTPassword
        {
            get
            {
                return UserSettings.getString("MQTTPassword", null, true);
            }
            set
            {
                UserSettings.set("MQTTPassword", value, true);
            }
        }

        /// <summary>
        /// Holds the host as one string. The MQTT group has no separate port entry, unlike SMTP and
        /// the proxy, which each have their own port key.
        /// </summary>
        public static string MQTTHost
        {
            get
            {
                return UserSettings.getString("MQTTHost");
            }
            set
            {
                UserSettings.set("MQTTHost", value);
            }
        }

        public static string SMTPHost
        {
            get
            {
                return UserSettings.getString("SMTPHost");
            }
            set
            {
                UserSettings.set("SMTPHost", value);
            }
        }

        /// <summary>
        /// Stored and returned as a string rather than a number. A caller needing an integer must
        /// parse it and handle an empty or non-numeric value. The setter does no range check, so a
        /// value such as 70000 is kept as is.
        /// </summary>
        public static string SMTPPort
        {
            get
            {
                return UserSettings.getString("SMTPPort");
            }
            set
            {
                UserSettings.set("SMTPPort", value);
            }
        }

        /// <summary>
        /// A separate key from SMTPFrom. The two are independent entries, and setting one leaves
        /// the other unchanged.
        /// </summary>
        public static string DirectSMTPFrom
        {
            get
            {
                return UserSettings.getString("DirectSMTPFrom");
            }
            set
            {
                UserSettings.set("DirectSMTPFrom", value);
            }
        }

        public static string SMTPLogin
        {
            get
            {
                return UserSettings.getString("SMTPLogin");
            }
            set
            {
                UserSettings.set("SMTPLogin", value);
            }
        }

        /// <summary>
        /// Uses the same flagged getString and set pairing as MQTTPassword, with null in the
        /// getter's middle position and true on both sides.
        /// </summary>
        public static string SMTPPassword
        {
            get
            {
                return UserSettings.getString("SMTPPassword", null, true);
            }
            set
            {
                UserSettings.set("SMTPPassword", value, true);
            }
        }

        public static string SMTPFrom
        {
            get
            {
                return UserSettings.getString("SMTPFrom");
            }
            set
            {
                UserSettings.set("SMTPFrom", value);
            }
        }

        /// <summary>
        /// A plain string entry; the setter simply overwrites whatever was stored before.
        /// </summary>
        public static string SMTPLastTestEmail
        {
            get
            {
                return UserSettings.getString("SMTPLastTestEmail");
            }
            set
            {
                UserSettings.set("SMTPLastTestEmail", value);
            }
        }

        public static string SMSGlobalUserName
        {
            get
            {
                return UserSettings.getString("SMSGlobalUserName");
            }
            set
            {
                UserSettings.set("SMSGlobalUserName", value);
            }
        }

        /// <summary>
        /// Follows the same flagged pairing as the other password entries, so a new entry in this
        /// group should copy both the getter and setter forms.
        /// </summary>
        public static string SMSGlobalPassword
        {
            get
            {
                return UserSettings.getString("SMSGlobalPassword", null, true);
            }
            set
            {
                UserSettings.set("SMSGlobalPassword", value, true);
            }
        }

        public static string SMSGlobalSenderID
        {
            get
            {
                return UserSettings.getString("SMSGlobalSenderID");
            }
            set
            {
                UserSettings.set("SMSGlobalSenderID", value);
            }
        }

        public static string ProxyHost
        {
            get
            {
                return UserSettings.getString("ProxyHost");
            }
            set
            {
                UserSettings.set("ProxyHost", value);
            }
        }

        /// <summary>
        /// Like SMTPPort, a string rather than a number, with no parsing or range check here.
        /// Reading code must convert it and cope with a blank value.
        /// </summary>
        public static string ProxyPort
        {
            get
            {
                return UserSettings.getString("ProxyPort");
            }
            set
            {
                UserSettings.set("ProxyPort", value);
            }
        }

        /// <summary>
        /// Written in compact one-line form but behaves the same as the expanded properties: a
        /// direct pass-through under the key "CloudUrl".
        /// </summary>
        public static string CloudUrl
        {
            get { return UserSettings.getString("CloudUrl"); }
            set { UserSettings.set("CloudUrl", value); }
        }

        public static string ProxyUserName
        {
            get
            {
                return UserSettings.getString("ProxyUserName");
            }
            set
            {
                UserSettings.set("ProxyUserName", value);
            }
        }

        /// <summary>
        /// Read with getDateTime, which is handed a fixed early date built with the DateTime
        /// constructor, along with false. The setter passes the DateTime to set with no flag.
        /// </summary>
        public static DateTime LastCloudPagesSync
        {
            get
            {
                return UserSettings.getDateTime("LastCloudPagesSync", new DateTime(2001, 1, 1), false);
            }
            set
            {
                UserSettings.set("LastCloudPagesSync", value);
            }
        }

        /// <summary>
        /// Mirrors LastCloudPagesSync under its own key, so updating one timestamp leaves the other
        /// untouched. The fixed date argument is built anew on each read.
        /// </summary>
        public static DateTime LastCloudReportsSync
        {
            get
            {
                return UserSettings.getDateTime("LastCloudReportsSync", new DateTime(2001, 1, 1), false);
            }
            set
            {
                UserSettings.set("LastCloudReportsSync", value);
            }
        }

        /// <summary>
        /// Uses the flagged pairing with true on both sides, matching the password entries rather
        /// than the plain string entries around it.
        /// </summary>
        public static string CloudSubscriptionKey
        {
            get
            {
                return UserSettings.getString("CloudSubscriptionKey", null, true);
            }
            set
            {
                UserSettings.set("CloudSubscriptionKey", value, true);
            }
        }

        /// <summary>
        /// Same flagged getter and setter form as the other four entries that pass true.
        /// </summary>
        public static string ProxyPassword
        {
            get
            {
                return UserSettings.getString("ProxyPassword", null, true);
            }
            set
            {
                UserSettings.set("ProxyPassword", value, true);
            }
        }

        /// <summary>
        /// Paths are stored as plain strings with no existence check or normalisation here. A
        /// relative or missing directory is returned exactly as it was stored.
        /// </summary>
        public static string BinaryLogsPath
        {
            get
            {
                return UserSettings.getString("BinaryLogsPath");
            }
            set
            {
                UserSettings.set("BinaryLogsPath", value);
            }
        }
        public static string MessageLogsPath
        {
            get
            {
                return UserSettings.getString("MessageLogsPath");
            }
            set
            {
                UserSettings.set("MessageLogsPath", value);
            }
        }
        /// <summary>
        /// Stored as a string name only; turning it into anything else is left to the code that
        /// reads it.
        /// </summary>
        public static string CurrentGatewayFactory
        {
            get
            {
                return UserSettings.getString("CurrentGatewayFactory");
            }
            set
            {
                UserSettings.set("CurrentGatewayFactory", value);
            }
        }

        public static string DumpErrorPath
        {
            get
            {
                return UserSettings.getString("DumpErrorPath");
            }
            set
            {
                UserSettings.set("DumpErrorPath", value);
            }
        }

        public static string PagesLogPath
        {
            get
            {
                return UserSettings.getString("PagesLogPath");
            }
            set
            {
                UserSettings.set("PagesLogPath", value);
            }
        }

        /// <summary>
        /// Boolean entries call getBoolean with just the key, so no default is passed from this
        /// class. The setter hands the bool to set unchanged.
        /// </summary>
        public static bool IsPreventToSleep
        {
            get
            {
                return UserSettings.getBoolean("IsPreventToSleep");
            }
            set
            {
                UserSettings.set("IsPreventToSleep", value);
            }
        }

        public static bool IsDisableAlarmPopup
        {
            get
            {
                return UserSettings.getBoolean("IsDisableAlarmPopup");
            }
            set
            {
                UserSettings.set("IsDisableAlarmPopup", value);
            }
        }

        public static bool IsWatchdogDisabled
        {
            get
            {
                return UserSettings.getBoolean("IsWatchdogDisabled");
            }
            set
            {
                UserSettings.set("IsWatchdogDisabled", value);
            }
        }

        /// <summary>
        /// IsUseCustomProxy and IsNoProxy are separate keys, and nothing here stops both being true
        /// at once. The code that reads them decides which one wins.
        /// </summary>
        public static bool IsUseCustomProxy
        {
            get
            {
                return UserSettings.getBoolean("IsUseCustomProxy");
            }
            set
            {
                UserSettings.set("IsUseCustomProxy", value);
            }
        }

        public static bool IsNoProxy
        {
            get
            {
                return UserSettings.getBoolean("IsNoProxy");
            }
            set
            {
                UserSettings.set("IsNoProxy", value);
            }
        }

        /// <summary>
        /// SMTPUseAuthentication and SMTPUseSSL are independent flags. Setting one never changes
        /// the other or any SMTP string entry.
        /// </summary>
        public static bool SMTPUseAuthentication
        {
            get
            {
                return UserSettings.getBoolean("SMTPUseAuthentication");
            }
            set
            {
                UserSettings.set("SMTPUseAuthentication", value);
            }
        }

        public static bool SMTPUseSSL
        {
            get
            {
                return UserSettings.getBoolean("SMTPUseSSL");
            }
            set
            {
                UserSettings.set("SMTPUseSSL", value);
            }
        }

        /// <summary>
        /// IsUseDirectSMTP, IsUseEMailWebService and IsUseSMSWebService are independent keys with
        /// no mutual exclusion enforced here, so all three may be true together.
        /// </summary>
        public static bool IsUseDirectSMTP
        {
            get
            {
                return UserSettings.getBoolean("IsUseDirectSMTP");
            }
            set
            {
                UserSettings.set("IsUseDirectSMTP", value);
            }
        }

        public static bool IsUseEMailWebService
        {
            get
            {
                return UserSettings.getBoolean("IsUseEMailWebService");
            }
            set
            {
                UserSettings.set("IsUseEMailWebService", value);
            }
        }

        public static bool IsUseSMSWebService
        {
            get
            {
                return UserSettings.getBoolean("IsUseSMSWebService");
            }
            set
            {
                UserSettings.set("IsUseSMSWebService", value);
            }
        }

        /// <summary>
        /// The client and server Ethernet flags use separate keys. Enabling one does not touch the
        /// other.
        /// </summary>
        public static bool IsEthernetClientEnabled
        {
            get
            {
                return UserSettings.getBoolean("IsEthernetClientEnabled");
            }
            set
            {
                UserSettings.set("IsEthernetClientEnabled", value);
            }
        }

        /// <summary>
        /// A boolean like the others; its getter reads the stored value on every access, so a
        /// change made elsewhere through UserSettings is seen on the next read.
        /// </summary>
        public static bool IsDumpAllMessages
        {
            get
            {
                return UserSettings.getBoolean("IsDumpAllMessages");
            }
            set
            {
                UserSettings.set("IsDumpAllMessages", value);
            }
        }

        public static bool IsEthernetServerEnabled
        {
            get
            {
                return UserSettings.getBoolean("IsEthernetServerEnabled");
            }
            set
            {
                UserSettings.set("IsEthernetServerEnabled", value);
            }
        }

        public static bool IsHelpHelperEnabled
        {
            get
            {
                return UserSettings.getBoolean("IsHelpHelperEnabled");
            }
            set
            {
                UserSettings.set("IsHelpHelperEnabled", value);
            }
        }

        public static bool IsShowBatteryState
        {
            get
            {
                return UserSettings.getBoolean("IsShowBatteryState");
            }
            set
            {
                UserSettings.set("IsShowBatteryState", value);
            }
        }

        public static bool IsUseCustomProxyCredentials
        {
            get
            {
                return UserSettings.getBoolean("IsUseCustomProxyCredentials");
            }
            set
            {
                UserSettings.set("IsUseCustomProxyCredentials", value);
            }
        }

        /// <summary>
        /// The three numbered phone entries are separate keys. Nothing here shifts values between
        /// them, so any ordering or rotation is done by callers.
        /// </summary>
        public static string LastPhone1
        {
            get
            {
                return UserSettings.getString("LastPhone1");
            }
            set
            {
                UserSettings.set("LastPhone1", value);
            }
        }

        public static string LastPhone2
        {
            get
            {
                return UserSettings.getString("LastPhone2");
            }
            set
            {
                UserSettings.set("LastPhone2", value);
            }
        }

        public static string LastPhone3
        {
            get
            {
                return UserSettings.getString("LastPhone3");
            }
            set
            {
                UserSettings.set("LastPhone3", value);
            }
        }

        /// <summary>
        /// The three numbered e-mail entries follow the same pattern as the phone ones: separate
        /// plain string keys, each overwritten independently by its own setter.
        /// </summary>
        public static string LastEmail1
        {
            get
            {
                return UserSettings.getString("LastEmail1");
            }
            set
            {
                UserSettings.set("LastEmail1", value);
            }
        }

        public static string LastEmail2
        {
            get
            {
                return UserSettings.getString("LastEmail2");
            }
            set
            {
                UserSettings.set("LastEmail2", value);
            }
        }

        public static string LastEmail3
        {
            get
            {
                return UserSettings.getString("LastEmail3");
            }
            set
            {
                UserSettings.set("LastEmail3", value);
            }
        }
    }
}
