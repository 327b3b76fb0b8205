/*
 * Holds the sixteen delivery settings of a Reporting Services subscription, one Setting per known
 * name, and checks them against each other. FromSettings copies incoming settings into the
 * matching fields by name. ToSettingArray rebuilds a fixed-order array from those fields. Validate
 * first calls FromSettings, then writes an Error message onto each offending entry of the array it
 * was given. Some checks look at other fields, so the whole set must be loaded before any entry is
 * checked. ExtensionSettings separately builds the definition list that describes the same sixteen
 * names, in the same order, with their labels, flags and valid values.
 */
using System;
using System.Collections;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Microsoft.ReportingServices.Interfaces;
using Serilog;

namespace Minobex.SFTPDestination
{
    /// <summary>
    /// The fields are shared state between FromSettings, Validate and ToSettingArray, so a single
    /// instance holds the values of the last settings array it loaded.
    /// </summary>
    class SubscriptionData
    {
        /// <summary>
        /// Each field starts as an empty Setting so that reads like FileName.Value never meet a
        /// null reference. A name absent from the loaded array keeps this empty Setting, whose
        /// Value is unset.
        /// </summary>
        private Setting _FileName = new Setting();
        private Setting _RenderFormat = new Setting();
        private Setting _FieldDelimiter = new Setting();
        private Setting _TextQualifier = new Setting();
        private Setting _FTPHost = new Setting();
        private Setting _FTPConnectionType = new Setting();
        private Setting _FTPPort = new Setting();
        private Setting _FTPPath = new Setting();
        private Setting _FTPUsername = new Setting();
        private Setting _FTPPassword = new Setting();
        private Setting _SSHPrivateKey = new Setting();
        private Setting _SSHPrivateKeyPassphrase = new Setting();
        private Setting _IsFileEncrypted = new Setting();
        private Setting _PGPPublicKey = new Setting();
        private Setting _CompressionType = new Setting();
        private Setting _CompressionPassword = new Setting();

        /// <summary>
        /// Only sets Name and Value. Flags such as Field, Required or Encrypted keep the defaults
        /// of a new Setting.
        /// </summary>
        public Setting CreateSetting(string name, string val)
        {
            Setting settingToCreate = new Setting();
            settingToCreate.Name = name;
            settingToCreate.Value = val;

            return settingToCreate;
        }

        /// <summary>
        /// Stores a reference to each incoming Setting rather than a copy, so an Error later set
        /// through a field shows on the caller's array entry. Names that match no case are ignored.
        /// If a name repeats, the last entry wins. A null array would throw in the foreach.
        /// </summary>
        public void FromSettings(Setting[] settings)
        {
            foreach (Setting setting in settings)
            {
                // Matching is exact and case-sensitive, so "filename" would fall through and be
                // ignored.
                switch (setting.Name)
                {
                    case "FileName":
                        FileName = setting;
                        break;
                    case "RenderFormat":
                        RenderFormat = setting;
                        break;
                    case "FieldDelimiter":
                        FieldDelimiter = setting;
                        break;
                    case "TextQualifier":
                        TextQualifier = setting;
                        break;
                    case "FTPHost":
                        FTPHost = setting;
                        break;
                    case "FTPConnectionType":
                        FTPConnectionType = setting;
                        break;
                    case "FTPPort":
                        FTPPort = setting;
                        break;
                    case "FTPPath":
                        FTPPath = setting;
                        break;
                    case "FTPUsername":
                        FTPUsername = setting;
                        break;
                    case "FTPPassword":
                        FTPPassword = setting;
                        break;
                    case "SSHPrivateKey":
                        SSHPrivateKey = setting;
                        break;
                    case "SSHPrivateKeyPassphrase":
                        SSHPrivateKeyPassphrase = setting;
                        break;
                    case "IsFileEncrypted":
                        IsFileEncrypted = setting;
                        break;
                    case "PGPPublicKey":
                        PGPPublicKey = setting;
                        break;
                    case "CompressionType":
                        CompressionType = setting;
                        break;
                    case "CompressionPassword":
                        CompressionPassword = setting;
                        break;
                }
            }
        }

        /// <summary>
        /// Always returns sixteen new Setting objects in the same order as ExtensionSettings. They
        /// carry only Name and Value, so Field, Error and the other flags of the loaded settings
        /// are not passed on.
        /// </summary>
        public Setting[] ToSettingArray()
        {
            Setting[] settings = new Setting[]
            {
                new Setting() { Name = "FileName", Value = FileName.Value },
                new Setting() { Name = "RenderFormat", Value = RenderFormat.Value },
                new Setting() { Name = "FieldDelimiter", Value = FieldDelimiter.Value },
                new Setting() { Name = "TextQualifier", Value = TextQualifier.Value },
                new Setting() { Name = "FTPHost", Value = FTPHost.Value },
                new Setting() { Name = "FTPConnectionType", Value = FTPConnectionType.Value },
                new Setting() { Name = "FTPPort", Value = FTPPort.Value },
                new Setting() { Name = "FTPPath", Value = FTPPath.Value },
                new Setting() { Name = "FTPUsername", Value = FTPUsername.Value },
                new Setting() { Name = "FTPPassword", Value = FTPPassword.Value },
                new Setting() { Name = "SSHPrivateKey", Value = SSHPrivateKey.Value },
                new Setting() { Name = "SSHPrivateKeyPassphrase", Value = SSHPrivateKeyPassphrase.Value },
                new Setting() { Name = "IsFileEncrypted", Value = IsFileEncrypted.Value },
                new Setting() { Name = "PGPPublicKey", Value = PGPPublicKey.Value },
                new Setting() { Name = "CompressionType", Value = CompressionType.Value },
                new Setting() { Name = "CompressionPassword", Value = CompressionPassword.Value },
            };

            return settings;
        }

        /// <summary>
        /// Returns the same array it was given, with Error filled in on entries that fail a check.
        /// Entries that pass are left untouched.
        /// </summary>
        public Setting[] Validate(Setting[] settings)
        {
            Log.Debug($"In SubscriptionData.Validate()");
            // Loading every setting first lets a check such as FieldDelimiter see RenderFormat
            // even when RenderFormat comes later in the array.
            FromSettings(settings);

            foreach (Setting setting in settings)
            {
                // The same four names are flagged IsPassword and Encrypted in ExtensionSettings.
                // Their values are replaced by asterisks so that secrets never reach the debug
                // log.
                bool isSecret = setting.Name == "FTPPassword" || setting.Name == "SSHPrivateKey" || setting.Name == "SSHPrivateKeyPassphrase" || setting.Name == "CompressionPassword";
                Log.Debug("Name: {0} Value: {1} Field: {2}", setting.Name, isSecret ? "********" : setting.Value, setting.Field);

                //Validate only non-field values, since we don't have extension level settings
                if (String.IsNullOrWhiteSpace(setting.Field))
                {
                    // Rejects the device names PRN, AUX, CLOCK$, NUL, CON, COMn and LPTn, with or
                    // without an extension, and any name starting with a dot. It also rejects
                    // control characters and the characters \ ? * : " ; | /, ignoring case. For
                    // example "report.csv" passes, while "com1.txt", ".profile" and "a:b" fail.
                    if ((setting.Name == "FileName"))
                    {
                        //NOTE: Null and empty names handled in Xml declaration.  Do not duplicate.
                        string fileName = FileName.Value;

                        //Reserved names and invalid characters.
                        Regex validFileName = new Regex(@"^(?!^(PRN|AUX|CLOCK\$|NUL|CON|COM\d|LPT\d|\..*)(\..+)?$)[^\x00-\x1f\\?*:\"";|/]+$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
                        if (!validFileName.IsMatch(fileName))
                        {
                            setting.Error = "Invalid filename provided.";
                        }
                    }

                    // The delimiter only matters for the CSV render format, so for any other
                    // format any value, even an empty one, passes.
                    if (setting.Name == "FieldDelimiter")
                    {
                        if (RenderFormat.Value == "CSV")
                        {
                            // Whitespace-only values fail the first test, and "||" fails the
                            // length test. A single character like ";" passes.
                            if (String.IsNullOrWhiteSpace(FieldDelimiter.Value) || FieldDelimiter.Value.Length != 1)
                            {
                                setting.Error = "You must define a single character CSV Delimiter when using the CSV Render Format.  Default is: ,";
                            }
                        }
                    }

                    if (setting.Name == "TextQualifier")
                    {
                        if (RenderFormat.Value == "CSV")
                        {
                            if (String.IsNullOrWhiteSpace(TextQualifier.Value) || TextQualifier.Value.Length != 1)
                            {
                                setting.Error = "You must define a single character CSV Text Qualifier when using the CSV Render Format.  Default is: \"";
                            }
                        }
                    }

                    // Both a parse failure and an out-of-range number end in the catch. Its
                    // message becomes the Error text.
                    if (setting.Name == "FTPPort")
                    {
                        try
                        {
                            // A non-numeric value such as "abc" throws a FormatException here. A
                            // value too large for an int throws an OverflowException.
                            int     port = Convert.ToInt32(setting.Value);

                            // Accepts 0 through 65535. For example "70000" parses but is out of
                            // range and falls to the throw below.
                            if (port < 0 || port > 65535)
                            {
                                throw new Exception("Port # out of valid range.");
                            }
                        }
                        catch (Exception e)
                        {
                            setting.Error = e.Message;
                        }
                    }

                    if (setting.Name == "IsFileEncrypted")
                    {
                        try
                        {
                            // Convert.ToBoolean accepts "True" and "False" in any case, which
                            // matches the two valid values offered in ExtensionSettings. Other
                            // text such as "yes" throws, and its message becomes the Error.
                            bool    isFileEncrypted = Convert.ToBoolean(setting.Value);

                            // A PGPPublicKey bound to a data field counts as provided, because its
                            // value is only known at delivery time.
                            if (isFileEncrypted && String.IsNullOrWhiteSpace(PGPPublicKey.Value) && String.IsNullOrWhiteSpace(PGPPublicKey.Field))
                            {
                                setting.Error = "PGP Public Key must be specified when File Encryption is enabled.";
                            }
                        }
                        catch (Exception e)
                        {
                            setting.Error = e.Message;
                        }
                    }

                    // An empty password is allowed only for SFTP, and only when a private key is
                    // given as a value or a field. Every other connection type needs the password
                    // itself.
                    if (setting.Name == "FTPPassword")
                    {
                        if (String.IsNullOrEmpty(setting.Value))
                        {
                            if (FTPConnectionType.Value == "SFTP")
                            {
                                if (String.IsNullOrEmpty(SSHPrivateKey.Value) && String.IsNullOrEmpty(SSHPrivateKey.Field))
                                {
                                    setting.Error = "Password or SSH Private Key must be provided for authentication.";
                                }
                            }
                            else
                            {
                                setting.Error = "Password must be provided for authentication.";
                            }
                        }
                    }

                    // Mirrors the password check. When an SFTP subscription has neither a key nor
                    // a password, both entries get the same error so that each one is flagged.
                    if (setting.Name == "SSHPrivateKey")
                    {
                        if ((FTPConnectionType.Value == "SFTP") && (String.IsNullOrEmpty(setting.Value)) && (String.IsNullOrEmpty(FTPPassword.Value)) && (String.IsNullOrEmpty(FTPPassword.Field)))
                        {
                            setting.Error = "Password or SSH Private Key must be provided for authentication.";
                        }
                    }

                    // A passphrase alone is an error. A key without a passphrase is accepted.
                    if (setting.Name == "SSHPrivateKeyPassphrase")
                    {
                        if (!String.IsNullOrEmpty(setting.Value))
                        {
                            if (String.IsNullOrWhiteSpace(SSHPrivateKey.Value) && String.IsNullOrWhiteSpace(SSHPrivateKey.Field))
                            {
                                setting.Error = "SSH Private key must be specified when SSH Private Key Passphrase is provided.";
                            }
                        }
                    }

                    if (setting.Name == "CompressionType")
                    {
                        // Every compression type other than "None" and "Zip" is treated as an
                        // encrypting type that needs a password. A new unencrypted type must be
                        // added to this test. An empty type means no compression, as in Deliver.
                        if (!String.IsNullOrWhiteSpace(setting.Value) && setting.Value != "None" && setting.Value != "Zip")
                        {
                            // A password bound to a data field satisfies the requirement.
                            if (String.IsNullOrEmpty(CompressionPassword.Value) && String.IsNullOrEmpty(CompressionPassword.Field))
                            {
                                setting.Error = "Compression Password is required when Compression Type includes encryption.";
                            }
                        }
                    }
                }
            }

            return settings;
        }

        /// <summary>
        /// The setters replace the stored reference, so FromSettings aliases the caller's Setting
        /// objects instead of copying their values. The properties below follow the same pattern.
        /// </summary>
        public Setting FileName
        {
            get
            {
                return _FileName;
            }
            set
            {
                _FileName = value;
            }
        }

        public Setting RenderFormat
        {
            get
            {
                return _RenderFormat;
            }
            set
            {
                _RenderFormat = value;
            }
        }

        public Setting FieldDelimiter
        {
            get
            {
                return _FieldDelimiter;
            }
            set
            {
                _FieldDelimiter = value;
            }
        }

        public Setting TextQualifier
        {
            get
            {
                return _TextQualifier;
            }
            set
            {
                _TextQualifier = value;
            }
        }

        public Setting FTPHost
        {
            get
            {
                return _FTPHost;
            }
            set
            {
                _FTPHost = value;
            }
        }

        public Setting FTPConnectionType
        {
            get
            {
                return _FTPConnectionType;
            }
            set
            {
                _FTPConnectionType = value;
            }
        }

        public Setting FTPPort
        {
            get
            {
                return _FTPPort;
            }
            set
            {
                _FTPPort = value;
            }
        }

        public Setting FTPPath
        {
            get
            {
                return _FTPPath;
            }
            set
            {
                _FTPPath = value;
            }
        }

        public Setting FTPUsername
        {
            get
            {
                return _FTPUsername;
            }
            set
            {
                _FTPUsername = value;
            }
        }

        public Setting FTPPassword
        {
            get
            {
                return _FTPPassword;
            }
            set
            {
                _FTPPassword = value;
            }
        }

        public Setting SSHPrivateKey
        {
            get
            {
                return _SSHPrivateKey;
            }
            set
            {
                _SSHPrivateKey = value;
            }
        }

        public Setting SSHPrivateKeyPassphrase
        {
            get
            {
                return _SSHPrivateKeyPassphrase;
            }
            set
            {
                _SSHPrivateKeyPassphrase = value;
            }
        }

        public Setting IsFileEncrypted
        {
            get
            {
                return _IsFileEncrypted;
            }
            set
            {
                _IsFileEncrypted = value;
            }
        }

        public Setting PGPPublicKey
        {
            get
            {
                return _PGPPublicKey;
            }
            set
            {
                _PGPPublicKey = value;
            }
        }

        public Setting CompressionType
        {
            get
            {
                return _CompressionType;
            }
            set
            {
                _CompressionType = value;
            }
        }

        public Setting CompressionPassword
        {
            get
            {
                return _CompressionPassword;
            }
            set
            {
                _CompressionPassword = value;
            }
        }


        //Build subscription settings from Extension Definition
        internal static Setting[] ExtensionSettings(IDeliveryReportServerInformation ReportServerInformation)
        {
            // Any failure while building the list is logged, and null is returned instead of a
            // partial array, so callers must handle null.
            try
            {
                // The order of Add calls sets the order in which the settings are listed. It
                // matches ToSettingArray and the case list in FromSettings.
                ArrayList extensionSettings = new ArrayList();

                //File Name
                extensionSettings.Add(new Setting() { Name = "FileName", DisplayName = "File Name", ReadOnly = false, Required = true, Encrypted = false });

                //Render Format
                Setting renderFormatSetting = new Setting() { Name = "RenderFormat", DisplayName = "Render Format", ReadOnly = false, Required = true, Encrypted = false };
                // Both the type and the method are fully qualified because, inside this class, the
                // bare name RenderFormat resolves to the RenderFormat property. ConnectionType
                // below needs no prefix, since the property is named FTPConnectionType.
                foreach (RenderFormat renderFormat in Minobex.SFTPDestination.RenderFormat.GetRenderFormats(ReportServerInformation, true))
                {
                    // The Name of each format is stored as the value, so a CSV entry must have the
                    // Name "CSV" for the delimiter and qualifier checks in Validate to run.
                    renderFormatSetting.AddValidValue(new ValidValue() { Label = renderFormat.Label, Value = renderFormat.Name });
                }
                extensionSettings.Add(renderFormatSetting);

                //Field Delimiter
                extensionSettings.Add(new Setting() { Name = "FieldDelimiter", DisplayName = "Field Delimiter", ReadOnly = false, Required = false, Encrypted = false });

                //Text Qualifier
                extensionSettings.Add(new Setting() { Name = "TextQualifier", DisplayName = "Text Qualifier", ReadOnly = false, Required = false, Encrypted = false });

                //FTP Host
                extensionSettings.Add(new Setting() { Name = "FTPHost", DisplayName = "Host", ReadOnly = false, Required = true, Encrypted = false });

                //Connection Type
                Setting connectionTypeSetting = new Setting() { Name = "FTPConnectionType", DisplayName = "Connection Type", ReadOnly = false, Required = true, Encrypted = false };
                // The values offered here are the ones Validate compares with "SFTP" when deciding
                // whether a private key may replace the password.
                foreach (ConnectionType connectionType in ConnectionType.GetConnectionTypes())
                {
                    connectionTypeSetting.AddValidValue(new ValidValue() { Label = connectionType.Label, Value = connectionType.Name });
                }
                extensionSettings.Add(connectionTypeSetting);

                //FTP Port
                extensionSettings.Add(new Setting() { Name = "FTPPort", DisplayName = "Port #", ReadOnly = false, Required = true, Encrypted = false });

                //FTP Path
                extensionSettings.Add(new Setting() { Name = "FTPPath", DisplayName = "FTP Path", ReadOnly = false, Required = true, Encrypted = false });

                //FTP Username
                extensionSettings.Add(new Setting() { Name = "FTPUsername", DisplayName = "FTP Username", ReadOnly = false, Required = true, Encrypted = false });

                //FTP Password
                extensionSettings.Add(new Setting() { Name = "FTPPassword", DisplayName = "FTP Password", ReadOnly = false, Required = false, IsPassword = true, Encrypted = true });

                //SSH Private Key
                extensionSettings.Add(new Setting() { Name = "SSHPrivateKey", DisplayName = "SSH Private Key", ReadOnly = false, Required = false, IsPassword = true, Encrypted = true });

                //SSH Private Key Passphrase
                extensionSettings.Add(new Setting() { Name = "SSHPrivateKeyPassphrase", DisplayName = "SSH Private Key Passphrase", ReadOnly = false, Required = false, IsPassword = true, Encrypted = true });

                //IsFileEncrypted
                Setting isFileEncryptedSetting = new Setting() { Name = "IsFileEncrypted", DisplayName = "PGP Encrypt File", ReadOnly = false, Required = false, Encrypted = false };
                // The values "True" and "False" are the strings that Convert.ToBoolean parses in
                // Validate.
                isFileEncryptedSetting.AddValidValue(new ValidValue() { Label = "True", Value = "True" });
                isFileEncryptedSetting.AddValidValue(new ValidValue() { Label = "False", Value = "False" });
                extensionSettings.Add(isFileEncryptedSetting);

                //PGP Public Key
                extensionSettings.Add(new Setting() { Name = "PGPPublicKey", DisplayName = "PGP Public Key Path", ReadOnly = false, Required = false, Encrypted = false });

                //Compression Type
                Setting compressionTypeSetting = new Setting() { Name = "CompressionType", DisplayName = "Compression Type", ReadOnly = false, Required = false, Encrypted = false };
                // Validate treats every type other than "None" and "Zip" (or an empty value) as
                // needing a CompressionPassword. Any type added to this list falls under that
                // rule.
                foreach (CompressionType compressionType in Minobex.SFTPDestination.CompressionType.GetCompressionTypes())
                {
                    compressionTypeSetting.AddValidValue(new ValidValue() { Label = compressionType.Label, Value = compressionType.Name });
                }
                extensionSettings.Add(compressionTypeSetting);

                //Compression Password
                extensionSettings.Add(new Setting() { Name = "CompressionPassword", DisplayName = "Compression Password", ReadOnly = false, Required = false, IsPassword = true, Encrypted = true });

                //Return array
                return extensionSettings.ToArray(typeof(Setting)) as Setting[];
            }
            catch (Exception ex)
            {
                // The full exception text is written to the error log because the caller only
                // receives null.
                Log.Error("ExtensionSettings: {0}", ex.ToString());
                return null;
            }
        }
    }
}
