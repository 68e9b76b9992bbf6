using System;
using System.Management;

namespace ServiceState
{
    class Program
    {
        public static void Main(string[] args)
        {
            try
            {
                string username = args[0];
                string password = args[1];
                string remoteHost = args[2];
                string serviceName = args[3];

                ConnectionOptions scope_options = new ConnectionOptions();
                string mgtScope;
                mgtScope = @"\\";
                if (remoteHost!="")
                mgtScope += remoteHost;
                else
                mgtScope += ".";
                mgtScope += "\\root\\cimv2";

                scope_options.Username = username;
                scope_options.Password = password;

                ManagementScope scope;
                if (remoteHost == ".")
                    scope = new ManagementScope(mgtScope);
                else
                    scope = new ManagementScope(mgtScope, scope_options);

                string escapedServiceName = serviceName.Replace("\\", "\\\\").Replace("'", "\\'");
                ObjectQuery query = new ObjectQuery("SELECT * FROM Win32_Service WHERE Name = '" + escapedServiceName + "'");

                ManagementObjectSearcher searcher = new ManagementObjectSearcher(scope, query);

                foreach (ManagementObject queryObj in searcher.Get())
                {
                    Console.WriteLine("{0}", queryObj["State"]);
                }
            }
            catch
            {
                Console.WriteLine("UNKNOWN");
            }
        }
    }
}
