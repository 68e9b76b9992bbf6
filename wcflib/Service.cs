/*
 * Exposes a WCF REST endpoint that reaches remote Windows hosts over WMI to install or uninstall
 * an agent, or to read the C: drive's space and OS details. Each operation Base64-decodes its URL
 * segments as UTF-8, then does the WMI work inside Task.Run. Installing and uninstalling both
 * start a PowerShell command on the target through ExecuteWmiRemoteProcess. The query operations
 * build a root\cimv2 scope from the host name and credentials and read one WMI class. Errors come
 * back as strings in the response rather than as faults, except when Base64 decoding fails.
 */
namespace wcflib
{
    using NLog;
    using System;
    using System.Management;
    using System.ServiceModel;
    using System.ServiceModel.Web;
    using System.Text.RegularExpressions;
    using System.Threading.Tasks;
    using System.Web.Script.Serialization;

    /// <summary>
    /// Every operation is an HTTP GET whose arguments are URI path segments; all responses are JSON
    /// except ping, which is XML.
    /// </summary>
    [ServiceContract]
    public interface IService {
        [WebGet(UriTemplate = "UninstallAgent/{srvname}/{user}/{password}", ResponseFormat = WebMessageFormat.Json), OperationContract]
        Task<string> UninstallAgent(string srvname, string user, string password);

        [WebGet(UriTemplate = "GetCFreeSpace/{srvname}/{user}/{password}", ResponseFormat = WebMessageFormat.Json), OperationContract]
        Task<string> GetCFreeSpace(string srvname, string user, string password);
        [WebGet(UriTemplate = "GetOsName/{srvname}/{user}/{password}", ResponseFormat = WebMessageFormat.Json), OperationContract]
        Task<string> GetOsName(string srvname, string user, string password);
        [WebGet(UriTemplate = "GetOsVersion/{srvname}/{user}/{password}", ResponseFormat = WebMessageFormat.Json), OperationContract]
        Task<string> GetOsVersion(string srvname, string user, string password);
        /// <summary>
        /// The ten segments are each Base64-encoded UTF-8, and the implementation decodes them in
        /// this order.
        /// </summary>
        [WebGet(UriTemplate = "InstallAgent/{hostName}/{user}/{password}/{serverForSetupFileDownload}/{encryptedPsw}/{primaryDisServer}/{secondaryDisServer}/{port}/{adminuser}/{mqPsw}", ResponseFormat = WebMessageFormat.Json), OperationContract]
        Task<string> InstallAgent(string hostName, string user, string password, string serverForSetupFileDownload, string encryptedPsw, string primaryDisServer, string secondaryDisServer, string port, string adminuser, string mqPsw);
        /// <summary>
        /// Takes no arguments and does no decoding, so it returns a fixed reply without touching
        /// WMI.
        /// </summary>
        [WebGet(UriTemplate = "ping", ResponseFormat = WebMessageFormat.Xml), OperationContract]
        string ping();
    }

    public class Service : IService
    {
        /// <summary>
        /// One static logger, shared by all requests.
        /// </summary>
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

        public async Task<string> InstallAgent(string hostName, string user, string password, string serverForSetupFileDownload, string encryptedPsw, string primaryDisServer, string secondaryDisServer, string port, string adminuser, string mqPsw)
        {
            // FromBase64String throws FormatException on a malformed segment; this runs before
            // Task.Run and outside the try, so the exception leaves the operation instead of
            // becoming a returned message.
            hostName = System.Text.Encoding.UTF8.GetString(Convert.FromBase64String(hostName));
            user = System.Text.Encoding.UTF8.GetString(Convert.FromBase64String(user));
            password = System.Text.Encoding.UTF8.GetString(Convert.FromBase64String(password));
            serverForSetupFileDownload = System.Text.Encoding.UTF8.GetString(Convert.FromBase64String(serverForSetupFileDownload));
            encryptedPsw = System.Text.Encoding.UTF8.GetString(Convert.FromBase64String(encryptedPsw));
            primaryDisServer = System.Text.Encoding.UTF8.GetString(Convert.FromBase64String(primaryDisServer));
            secondaryDisServer = System.Text.Encoding.UTF8.GetString(Convert.FromBase64String(secondaryDisServer));
            port = System.Text.Encoding.UTF8.GetString(Convert.FromBase64String(port));
            adminuser = System.Text.Encoding.UTF8.GetString(Convert.FromBase64String(adminuser));
            mqPsw = System.Text.Encoding.UTF8.GetString(Convert.FromBase64String(mqPsw));

            Logger.Info("InstallAgent:" + hostName);
            // A UPN-style name becomes down-level form, e.g. "admin@corp" splits into
            // ["admin","corp"] and becomes "corp\admin".
            if (user.Contains("@"))
            {
                string[] parts = user.Split(new char[] { '@' }, StringSplitOptions.RemoveEmptyEntries);
                user = parts[1] + "\\" + parts[0];
            }
            
            // ExecuteWmiRemoteProcess reads only indices 0–2 (host, user, password); indices 3–11
            // feed the command line, so the converted user appears at 1 and 4 and the host at 0
            // and 11.
            string[] args = { hostName, user, password, serverForSetupFileDownload, user, encryptedPsw, primaryDisServer, secondaryDisServer, port, adminuser, mqPsw, hostName };
            return await Task.Run(() =>
            {
                // Win32_Process.Create takes CommandLine as its first parameter, so a one-element
                // array maps onto it. Each value is escaped and wrapped in single quotes inside
                // the outer double-quoted -Command argument.
                string[] processToRun = {
                    @"C:\Windows\System32\WindowsPowerShell\v1.0\powershell.exe -NoProfile -InputFormat None -ExecutionPolicy Bypass -Command ""(New-Object  System.Net.WebClient).Downloadfile('http://" + EscapeForPowerShell(args[3]) + ":" + EscapeForPowerShell(args[8]) + @"/disagent/DisAgentSetup.exe', 'c:\windows\temp\DisAgentSetup.exe'); c:\windows\temp\DisAgentSetup.exe /S /userName '" + EscapeForPowerShell(args[4]) + "' /password '" + EscapeForPowerShell(args[5]) + "' /primaryServer '" + EscapeForPowerShell(args[6]) + "' /secondaryServer '" + EscapeForPowerShell(args[7]) + "' /mqUser '" + EscapeForPowerShell(args[9]) + "' /mqPsw '" + EscapeForPowerShell(args[10]) + "' /hostname '" + EscapeForPowerShell(args[11]) + "'\""
                };                
                // Failures are caught and returned as text, so the client gets the message in the
                // response body.
                try
                {
                    ExecuteWmiRemoteProcess(args, processToRun);
                }
                catch (Exception e)
                {
                    String msg = "Setup failed! " + e.Message + "\n" + e.StackTrace;
                    Console.WriteLine(msg);
                    Logger.Error(e, msg);
                    return msg;
                }
                // "OK" means only that Create returned 0 and the process was started; it does not
                // wait for the setup to finish.
                return "OK";
            });
        }
        
        public async Task<string> GetCFreeSpace(string srvname, string user, string password)
        {
            srvname = System.Text.Encoding.UTF8.GetString(Convert.FromBase64String(srvname));
            user = System.Text.Encoding.UTF8.GetString(Convert.FromBase64String(user));
            password = System.Text.Encoding.UTF8.GetString(Convert.FromBase64String(password));
            return await Task.Run(() =>
            {                
            Logger.Info("GetCFreeSpace:" + srvname);
            try
            {

                ConnectionOptions options = new ConnectionOptions();

                // An empty host name gives "\\.\root\cimv2", the local machine.
                string remote = @"\\";
                if (srvname != "")
                    remote += srvname;
                else
                    remote += ".";
                remote += @"\root\cimv2";

                options.Username = user;
                options.Password = password;
                ManagementScope scope = new ManagementScope(remote, options);
                // DeviceID='C:' limits the query to the C: drive.
                ObjectQuery query = new ObjectQuery("select FreeSpace,Size,Name from Win32_LogicalDisk where DeviceID='C:'");

                using ManagementObjectSearcher searcher = new ManagementObjectSearcher(scope, query);
                using ManagementObjectCollection results = searcher.Get();
                // Rows are summed and a null property counts as 0; with one C: row the totals are
                // just that disk's byte counts.
                Double freeSpace = 0.0;
                Double size = 0.0;
                foreach (ManagementObject mo in results)
                {
                    freeSpace += Convert.ToDouble(mo["FreeSpace"] == null ? "0" : mo["FreeSpace"].ToString());

                    size += Convert.ToDouble(mo["Size"] == null ? "0" : mo["Size"].ToString());
                }

                // The sizes are in bytes, stored as strings, giving text such as
                // {"Size":"…","FreeSpace":"…"}. The JSON response format then serializes this
                // returned string as a JSON string value.
                var diskSpace = new { Size = size.ToString(), FreeSpace = freeSpace.ToString() };
                JavaScriptSerializer ser = new JavaScriptSerializer();
                return ser.Serialize(diskSpace);
            }
            catch (Exception ex)
            {
                Logger.Error(ex);
                // "ERROR" is the fixed reply for any failure in connecting, querying or
                // converting.
                return "ERROR";
            }
            });
          }
        /// <summary>
        /// Returns the Caption property of Win32_OperatingSystem through GetOsInfo.
        /// </summary>
        public async Task<string> GetOsName(string srvname, string user, string password)
        {
            srvname = System.Text.Encoding.UTF8.GetString(Convert.FromBase64String(srvname));
            user = System.Text.Encoding.UTF8.GetString(Convert.FromBase64String(user));
            password = System.Text.Encoding.UTF8.GetString(Convert.FromBase64String(password));
            return await Task.Run(() =>
            {
                Logger.Info("GetOsName "+ srvname);
                return GetOsInfo("Caption", srvname, user, password);
            });
        }



        /// <summary>
        /// Same flow as GetOsName, but it reads the Version property.
        /// </summary>
        public async Task<string> GetOsVersion(string srvname, string user, string password)
        {
            srvname = System.Text.Encoding.UTF8.GetString(Convert.FromBase64String(srvname));
            user = System.Text.Encoding.UTF8.GetString(Convert.FromBase64String(user));
            password = System.Text.Encoding.UTF8.GetString(Convert.FromBase64String(password));
            return await Task.Run(() =>
            {
                Logger.Info("GetOsName " + srvname);
                return GetOsInfo("Version", srvname, user, password);
            });
        }



        public string ping()
        {
            return "ping";
        }


        /// <summary>
        /// Connects to the host in args[0] with the credentials in args[1] and args[2], then runs
        /// Win32_Process.Create with processToRun. A non-zero return value is logged and thrown,
        /// and both callers turn that into a returned message.
        /// </summary>
        private static void ExecuteWmiRemoteProcess(String[] args, String[] processToRun)
        {
            ConnectionOptions options = new ConnectionOptions();            
            options.Username = args[1];
            options.Password = args[2];

            ManagementScope scope = new ManagementScope(string.Format(@"\\{0}\root\cimv2", args[0]), options);
            // Connecting explicitly makes connection and authentication errors throw here, before
            // the method call.
            scope.Connect();
            
            using ManagementClass classInstance = new ManagementClass(scope, new ManagementPath("Win32_Process"), new ObjectGetOptions());

            // With an object[] argument, InvokeMethod returns the method's ReturnValue, which is 0
            // on success.
            var ret = classInstance.InvokeMethod("Create", processToRun);

            if (int.Parse(ret.ToString()) != 0)
            {
                Logger.Error("ExecuteWmiRemoteProcess exitcode:" + ret);
                throw new Exception("ExecuteWmiRemoteProcess failed " + ret);
            }
        }

        /// <summary>
        /// Prepares a value for a single-quoted PowerShell string nested in a double-quoted
        /// command-line argument. First every single quote, including the typographic variants
        /// PowerShell also treats as quotes, is doubled: O'Brien becomes O''Brien. Then each double
        /// quote is backslash-escaped and any backslashes before it are doubled, so it cannot end
        /// the outer argument: a"b becomes a\"b, and a\"b becomes a\\\"b.
        /// </summary>
        private static string EscapeForPowerShell(string value)
        {
            string escaped = Regex.Replace(value, "['\u2018\u2019\u201A\u201B]", "$0$0");
            return Regex.Replace(escaped, "(\\\\*)\"", "$1$1\\\"");
        }

        public async Task<string> UninstallAgent(string srvname, string user, string password)
        {
            srvname = System.Text.Encoding.UTF8.GetString(Convert.FromBase64String(srvname));
            user = System.Text.Encoding.UTF8.GetString(Convert.FromBase64String(user));
            password = System.Text.Encoding.UTF8.GetString(Convert.FromBase64String(password));
            return await Task.Run(() =>
            {
                Logger.Info("UninstallAgent");
                // The command is fixed and holds no request data. It stops and deletes the
                // service, then runs the uninstaller silently. In PowerShell, "sc" is an alias of
                // Set-Content, so the full path to sc.exe is given as well.
                string[] processToRun = {
                                @"C:\Windows\System32\WindowsPowerShell\v1.0\powershell.exe -NoProfile -InputFormat None -ExecutionPolicy Bypass -Command ""net stop DorlebexInstallerService ; sc delete DorlebexInstallerService ; C:\Windows\System32\sc.exe delete DorlebexInstallerService ; C:\PROGRA~1\Dorlebex\DisAgent\uninstall.exe /S"""
                                };
                // Only the three values ExecuteWmiRemoteProcess reads are needed here.
                string[] args = { srvname, user, password };
                try
                {
                    ExecuteWmiRemoteProcess(args, processToRun);
                }
                catch (Exception e)
                {
                    String msg = "Setup failed! " + e.Message + "\n" + e.StackTrace;
                    Console.WriteLine(msg);
                    Logger.Error(e, "UninstallAgent");
                    return msg;
                }
                return "OK";
            });
        }

        /// <summary>
        /// Queries Win32_OperatingSystem on the host (local if srvname is empty) and returns the
        /// named property of the first row as a string. If no rows come back, it returns "0" from
        /// the unused counter. Any exception, including a null property value, is logged and turned
        /// into "ERROR".
        /// </summary>
        private string GetOsInfo(string field, string srvname, string user, string password)
        {
            try
            {
                ConnectionOptions options = new ConnectionOptions();

                string remote = @"\\";
                if (srvname != "")
                    remote += srvname;
                else
                    remote += ".";
                remote += @"\root\cimv2";
                options.Username = user;
                options.Password = password;
                ManagementScope scope = new ManagementScope(remote, options);
                ObjectQuery query = new ObjectQuery("select * from Win32_OperatingSystem");
                using ManagementObjectSearcher searcher = new ManagementObjectSearcher(scope, query);

                using (ManagementObjectCollection results = searcher.Get())
                {
                    Double res = 0.0;
                    foreach (ManagementObject mo in results)
                    {
                        return mo[field].ToString();
                    }
                    Logger.Info(res.ToString());
                    return res.ToString();
                }
            }
            catch (Exception ex)
            {
                Logger.Error(ex);
                return "ERROR";
            }
        }
    }
}
