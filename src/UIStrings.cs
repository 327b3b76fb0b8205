/*
 * Holds the constant text for the subscription form: a display name and a description format,
 * table cell widths, and for each setting a control id, a setting name, a label and error
 * messages, plus a disabled-state message or description for some settings. The Name constants are
 * the setting names, and Deliver matches four of them to mask secret values in its log.
 */
namespace Minobex.SFTPDestination
{
    internal class UIStrings
    {
        public const string Name = "Minobex SFTP Destination";
        /// <summary>
        /// The {0} placeholder takes one argument.
        /// </summary>
        public const string DescriptionFormat = "Deliver report via SFTP to {0}";

        public const string ErrorImageAlt = "Error";

        /// <summary>
        /// The label, prompt and spacer widths add up to 80% of the row.
        /// </summary>
        public const string LabelCellWidth = "15%";
        public const string PromptCellWidth = "25%";
        public const string SpacerCellWidth = "40%";

        /// <summary>
        /// Validator cells span the full row.
        /// </summary>
        public const string ValidatorCellWidth = "100%";

        /// <summary>
        /// Each setting's group follows the same pattern of ControlId, ErrorMessage, Name and
        /// Label, with extra members where a setting needs them.
        /// </summary>
        public const string FileNameControlId = "tbFileName";
        public const string FileNameErrorMessage = "File Name is required";
        /// <summary>
        /// This message is separate from the required-field message and covers a name that is
        /// present but rejected.
        /// </summary>
        public const string FileNameRegExErrorMessage = "File Name contains illegal characters or is otherwise invalid.";
        public const string FileNameName = "FileName";
        public const string FileNameLabel = "File Name";

        public const string RenderFormatControlId = "ddRenderFormat";
        public const string RenderFormatErrorMessage = "Render Format is required";
        public const string RenderFormatName = "RenderFormat";
        public const string RenderFormatLabel = "Render Format";

        public const string FieldDelimiterControlId = "tbFieldDelimiter";
        public const string FieldDelimiterErrorMessage = "Field Delimiter is required";
        public const string FieldDelimiterName = "FieldDelimiter";
        public const string FieldDelimiterLabel = "Field Delimiter";
        /// <summary>
        /// Matches RenderAndSave, which reads the delimiter and the qualifier only for CSV.
        /// </summary>
        public const string FieldDelimiterDisabledMessage = "Only applies when CSV rendering format is selected.";

        public const string TextQualifierControlId = "tbTextQualifier";
        public const string TextQualifierErrorMessage = "Text Qualifier is required";
        public const string TextQualifierName = "TextQualifier";
        public const string TextQualifierLabel = "Text Qualifier";
        public const string TextQualifierDisabledMessage = "Only applies when CSV rendering format is selected.";

        public const string FTPHostControlId = "tbFTPHost";
        public const string FTPHostErrorMessage = "Host is required";
        public const string FTPHostName = "FTPHost";
        public const string FTPHostLabel = "Host";

        public const string FTPConnectionTypeControlId = "ddFTPConnectionType";
        public const string FTPConnectionTypeRequiredErrorMessage = "Connection Type is required";
        public const string FTPConnectionTypeName = "FTPConnectionType";
        public const string FTPConnectionTypeLabel = "Connection Type";

        public const string FTPPortControlId = "tbFTPPort";
        public const string FTPPortRequiredErrorMessage = "Port # is required";
        /// <summary>
        /// The port has two messages, one for a missing value and one for a non-numeric value;
        /// delivery converts the port with Convert.ToInt32.
        /// </summary>
        public const string FTPPortNumericErrorMessage = "Port # must be a number";
        public const string FTPPortName = "FTPPort";
        public const string FTPPortLabel = "Port #";

        public const string FTPPathControlId = "tbFTPPath";
        public const string FTPPathErrorMessage = "FTP Path is required";
        public const string FTPPathName = "FTPPath";
        public const string FTPPathLabel = "FTP Path";

        public const string FTPUsernameControlId = "tbFTPUsername";
        public const string FTPUsernameErrorMessage = "FTP Username is required";
        public const string FTPUsernameName = "FTPUsername";
        public const string FTPUsernameLabel = "FTP Username";

        public const string FTPPasswordControlId = "tbFTPPassword";
        /// <summary>
        /// The text is the same as the SSH private key message, because either credential, or both,
        /// can authenticate an SFTP connection.
        /// </summary>
        public const string FTPPasswordErrorMessage = "Password and/or SSH Private Key must be provided for authentication";
        public const string FTPPasswordName = "FTPPassword";
        public const string FTPPasswordLabel = "FTP Password";

        public const string SSHPrivateKeyControlId = "tbSSHPrivateKey";
        public const string SSHPrivateKeyErrorMessage = "Password and/or SSH Private Key must be provided for authentication";
        public const string SSHPrivateKeyName = "SSHPrivateKey";
        public const string SSHPrivateKeyLabel = "SSH Private Key";

        public const string SSHPrivateKeyPassphraseControlId = "tbSSHPrivateKeyPassphrase";
        /// <summary>
        /// The text concerns a passphrase supplied without a key; the passphrase is read only when
        /// a key is present.
        /// </summary>
        public const string SSHPrivateKeyPassphraseErrorMessage = "No SSH Private Key was provided";
        public const string SSHPrivateKeyPassphraseName = "SSHPrivateKeyPassphrase";
        public const string SSHPrivateKeyPassphraseLabel = "SSH Private Key Passphrase";

        public const string IsFileEncryptedControlId = "cbIsFileEncrypted";
        public const string IsFileEncryptedErrorMessage = "Encrypt File is required";
        public const string IsFileEncryptedName = "IsFileEncrypted";
        public const string IsFileEncryptedLabel = "PGP Encrypt File";
        /// <summary>
        /// The description poses a yes/no question, matching the bool parse in Deliver.
        /// </summary>
        public const string IsFileEncryptedDesc = "PGP encrypt output prior to delivery?";

        public const string PGPPublicKeyControlId = "tbPGPPublicKey";
        /// <summary>
        /// EncryptFile combines this path with the key folder.
        /// </summary>
        public const string PGPPublicKeyErrorMessage = "PGP Public Key path is required when PGP file encryption is enabled.";
        public const string PGPPublicKeyName = "PGPPublicKey";
        public const string PGPPublicKeyLabel = "PGP Public Key Path";
        public const string PGPPublicKeyDisabledMessage = "Only applies when file encryption is enabled.";

        public const string CompressionTypeControlId = "ddCompressionType";
        public const string CompressionTypeErrorMessage = "Compression Type is required.";
        public const string CompressionTypeName = "CompressionType";
        public const string CompressionTypeLabel = "Compression Type";

        public const string CompressionPasswordControlId = "tbCompressionPassword";
        /// <summary>
        /// ZipFile sets the password only for compression types other than "Zip" and "None".
        /// </summary>
        public const string CompressionPasswordErrorMessage = "Compression Password is required when Compression Type includes encryption.";
        public const string CompressionPasswordName = "CompressionPassword";
        public const string CompressionPasswordLabel = "Compression Password";
        public const string CompressionPasswordDisabledMessage = "Only applies when Compression Type includes encryption.";
    }
}
