/*
 * Runs a WCF service host as a console process. It first sets up NLog to write to a rolling log
 * file, so that every later Logger call reaches that file. It then opens a ServiceHost on
 * localhost:3333 with a REST endpoint for IService and a WS-HTTP metadata exchange endpoint at
 * /mex. The host stays open until Enter is pressed.
 */
using NLog;
using System;
using System.ServiceModel;
using System.ServiceModel.Configuration;
using System.ServiceModel.Description;
using wcflib;
using System.Diagnostics;
using System.ServiceModel.Channels;
using Binding = System.ServiceModel.Channels.Binding;

namespace wmiwrapper
{
    class Program
    {
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

        static void Main(string[] args)
        {
            // Configure simple file target
            var logLevel = LogLevel.Debug;
            // The log rolls over above 10 MB into sequentially numbered archives, and at most 10
            // archives are kept.
            var fileTarget = new NLog.Targets.FileTarget()
            {
                FileName = @"C:\ProgramData\Dorlebex.DIS\Logs\wmiwrapper.log",
                Layout = @"${longdate} [${level:uppercase=true}] [${threadid}] ${callsite} - ${message}",
                ArchiveFileName = @"C:\ProgramData\Dorlebex.DIS\Logs\wmiwrapper.{#####}.txt",
                ArchiveAboveSize = 10485760, //10MB
                ArchiveNumbering = NLog.Targets.ArchiveNumberingMode.Sequence,
                ConcurrentWrites = true,
                KeepFileOpen = false,
                MaxArchiveFiles = 10,
                EnableFileDelete = false
            };
            // Debug level means Debug and all higher-severity messages are written.
            NLog.Config.SimpleConfigurator.ConfigureForTargetLogging(fileTarget, logLevel);

            Logger.Info("Starting...");

            var baseAddress = new Uri("http://localhost:3333");
            var baseMex = @"http://localhost:3333/mex";

            using (ServiceHost serviceHost = new ServiceHost(typeof(Service), baseAddress))
            {
                // This allows restful endpoint calls from different IPs
                foreach (var behavior in serviceHost.Description.Behaviors)
                {
                    // The host description already contains a ServiceBehaviorAttribute for
                    // Service, so it is changed in place rather than added.
                    if (behavior is ServiceBehaviorAttribute)
                    {
                        ((ServiceBehaviorAttribute)behavior).AddressFilterMode = AddressFilterMode.Any;
                    }
                }

                // Enable metadata publishing.
                var smb = new ServiceMetadataBehavior();
                // HTTP GET metadata is served from the plain-HTTP base address.
                smb.HttpGetEnabled = true;
                smb.HttpsGetEnabled = false;

                // set default transport binding
                WSHttpBinding wSHttpBinding = new WSHttpBinding();
                Uri wSHttpBindingUri = new Uri(baseMex);

                // The REST endpoint sits at the base address itself.
                serviceHost.AddServiceEndpoint(typeof(IService), new WebHttpBinding(), baseAddress).Behaviors.Add(new TaskWebHttpBehavior());

                serviceHost.Description.Behaviors.Add(smb);

                serviceHost.AddServiceEndpoint(typeof(IMetadataExchange), wSHttpBinding, wSHttpBindingUri);

                // Endpoints and behaviors must all be added before Open, because the description
                // is fixed once the host is opened.
                serviceHost.Open();
                Console.WriteLine("The service is ready.");
                Console.WriteLine("Press <ENTER> to terminate service.");
                Console.WriteLine();
                // This blocks the main thread. Leaving the using block disposes the host, which
                // shuts the service down.
                Console.ReadLine();

                Logger.Info("exiting...");
            }
        }
    }
}
