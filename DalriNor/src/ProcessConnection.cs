/*
 * Builds WMI connection options and connects a ManagementScope to a namespace on a named machine,
 * using options from ProcessConnectionOptions.
 */
using System.Management;

class ProcessConnection
{
    public static ConnectionOptions ProcessConnectionOptions()
    {
        ConnectionOptions options = new ConnectionOptions();
        options.Impersonation = ImpersonationLevel.Impersonate;
        options.Authentication = AuthenticationLevel.Default;
        options.EnablePrivileges = true;
        return options;
    }

    /// <summary>
    /// The path is appended straight after the machine name, so "PC1" with "\\root\\cimv2" gives
    /// \\PC1\root\cimv2; Connect runs here.
    /// </summary>
    public static ManagementScope ConnectionScope(string machineName, ConnectionOptions options, string path)
    {
        ManagementScope connectScope = new ManagementScope();
        connectScope.Path = new ManagementPath("\\\\" + machineName + path);
        connectScope.Options = options;
        connectScope.Connect();
        return connectScope;
    }
}
