/*
 * Plugs the visitor QR feature into the Security Center workspace. On load it sets up tracking,
 * logging and assembly resolution. Only in the Expert client does it then create and register the
 * credential extractor component and the options page. Unload removes the extractor when one was
 * created. Registration failures go to the tracker instead of being thrown, so one failing part
 * does not stop the module from loading.
 */
using System;
using System.Windows.Interop;
using Telvonex.ApplicationTracking;
using Telvonex.LoggerRegistryConfig;
using Genetec.Sdk.Workspace.Components;
using Genetec.Sdk.Workspace.Modules;
using Genetec.Sdk.Workspace.Options;
using VisitorEntry.Modules;
using VisitorEntry.Options;
using SDKHelper;
using SDKHelper.Logging;
using SDKHelper.Tracking;

namespace VisitorEntry
{
    public sealed class VisitorEntryModule : Module
    {
        private QRCredentialsExtractor qrCredentialsExtractor;
        private TelvonexOptionsExtension telvonexOptionsExtension;

        public override void Load()
        {
            // Tracking and logging are set up first, so the version line and the failure reports
            // below have somewhere to go.
            Tracker.Init("QR");
            Log.Init(new SecurityCenterLogger());
            AssemblyResolver.Register(typeof(VisitorEntryModule).Assembly);
            var executingAssembly = System.Reflection.Assembly.GetExecutingAssembly();
            var version = executingAssembly.GetName().Version;
            Log.Debug(string.Format("Load VisitorEntry plugin version: {0}", version));
            // Other application types load the module but register nothing, which leaves both
            // fields null.
            if (Workspace.ApplicationType == Genetec.Sdk.ApplicationType.ExpertClient)
            {
                try
                {
                    StartAndRegisterExtractor();
                }
                catch (Exception e)
                {
                    Tracker.Instance.TrackException(e, "QR Credentials Extractor Registration Failed");
                }
                // This still runs when the extractor failed, because that failure is caught above;
                // it has its own catch.
                RegisterOptionsExtension();
            }
        }

        public override void Unload()
        {
            try
            {
                // The field is null when Load ran outside the Expert client or when the extractor
                // constructor threw.
                if (qrCredentialsExtractor != null)
                {
                    Workspace.Components.Unregister(qrCredentialsExtractor);
                }
            }
            catch (Exception e)
            {
                Tracker.Instance.TrackException(e, "QR Credentials Extractor Unregistration Failed");
            }
        }

        private void StartAndRegisterExtractor()
        {
            qrCredentialsExtractor = new QRCredentialsExtractor(Workspace.Sdk);
            qrCredentialsExtractor.Initialize(Workspace);
            Workspace.Components.Register(qrCredentialsExtractor);
        }

        private void RegisterOptionsExtension()
        {
            try
            {
                telvonexOptionsExtension = new TelvonexOptionsExtension();
                telvonexOptionsExtension.Initialize(Workspace);
                Workspace.Options.Register(telvonexOptionsExtension);
            }
            catch (Exception e)
            {
                Tracker.Instance.TrackException(e, "Options Extension Registration Failed");
            }
        }
    }
}
