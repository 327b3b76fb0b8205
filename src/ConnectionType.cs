/*
 * Supplies the three fixed transfer protocols, each with a display Label, an identifier Name and a
 * default Port: 22 for SFTP and 21 for both FTPS and plain FTP. Every call returns a new list.
 */
using System.Collections.Generic;

namespace Minobex.SFTPDestination
{
    internal class ConnectionType
    {
        internal string Label;
        internal string Name;
        internal int Port;

        public static List<ConnectionType> GetConnectionTypes()
        {
            var connectionTypes = new List<ConnectionType>();
            connectionTypes.Add(new ConnectionType { Label = "SFTP (SSH)", Name = "SFTP", Port = 22 });
            connectionTypes.Add(new ConnectionType { Label = "FTPS (Explicit TLS/SSL)", Name = "FTPS", Port = 21 });
            connectionTypes.Add(new ConnectionType { Label = "FTP (Insecure)", Name = "FTP", Port = 21 });
            return connectionTypes;
        }
    }
}
