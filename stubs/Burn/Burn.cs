// Stand-in for the WiX Burn engine, which is a Windows program and does not run here.
// It hosts the bootstrapper application as Burn's mbahost does and works off its requests
// for a fixed chain of two packages; it installs nothing.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using Microsoft.Tools.WindowsInstallerXml.Bootstrapper;

namespace Burn
{
    public class Burn : MarshalByRefObject, IBootstrapperEngine
    {
        private static readonly string[] packages = { "Package1", "Package2" };
        private readonly Dictionary<string, string> variables = new Dictionary<string, string>();
        private readonly Dictionary<string, RequestState> planned = new Dictionary<string, RequestState>();
        private readonly BlockingCollection<Action> requests = new BlockingCollection<Action>();
        private IBootstrapperApplication ba;
        private int exitCode;

        public static int Main()
        {
            string folder = AppDomain.CurrentDomain.BaseDirectory;
            AppDomainSetup setup = new AppDomainSetup
            {
                ApplicationBase = folder,
                ConfigurationFile = Path.Combine(folder, "BootstrapperCore.config")
            };
            AppDomain domain = AppDomain.CreateDomain("BootstrapperApplication", null, setup);
            BootstrapperApplicationFactory factory = (BootstrapperApplicationFactory)domain.CreateInstanceAndUnwrap(
                typeof(BootstrapperApplicationFactory).Assembly.FullName, typeof(BootstrapperApplicationFactory).FullName);

            Burn engine = new Burn();
            Command command = new Command();
            engine.ba = factory.Create(engine, ref command);
            engine.ba.OnStartup();
            foreach (Action request in engine.requests.GetConsumingEnumerable())
            {
                request();
            }
            return engine.exitCode;
        }

        /// <summary>
        /// Writes every message to standard output and ignores the level, whereas Burn writes
        /// messages to its log file.
        /// </summary>
        public void Log(LogLevel level, string wzMessage) => Console.WriteLine(wzMessage);

        public void SetVariableString(string wzVariable, IntPtr wzValue) => variables[wzVariable] = Marshal.PtrToStringUni(wzValue);

        /// <summary>
        /// Only reports detection complete with status 0, whereas Burn first detects each package
        /// and raises the per-package detect callbacks.
        /// </summary>
        public void Detect(IntPtr hwndParent) => requests.Add(() => ba.OnDetectComplete(0));

        public void Plan(LaunchAction action) => requests.Add(() =>
        {
            foreach (string id in packages)
            {
                RequestState state = RequestState.None;
                ba.OnPlanPackageBegin(id, ref state);
                planned[id] = state;
                Console.WriteLine($"Planned {id}: {state}");
            }
            ba.OnPlanComplete(0);
        });

        /// <summary>
        /// Installs nothing and only prints each package planned Present with the CommandLineArgs
        /// variable, whereas Burn executes the packages and raises progress and per-package apply
        /// callbacks.
        /// </summary>
        public void Apply(IntPtr hwndParent) => requests.Add(() =>
        {
            variables.TryGetValue("CommandLineArgs", out string args);
            foreach (string id in packages)
            {
                if (planned[id] == RequestState.Present)
                {
                    Console.WriteLine($"Installing {id} with CommandLineArgs: {args}");
                }
            }
            ba.OnApplyComplete(0, ApplyRestart.None);
        });

        public void Quit(int dwExitCode)
        {
            exitCode = dwExitCode;
            requests.CompleteAdding();
        }

        /// <summary>
        /// These members throw NotImplementedException, unlike Burn, which answers them;
        /// GetVariableString, for example, returns the variable's value.
        /// </summary>
        public void GetPackageCount(out int pcPackages) => throw new NotImplementedException();
        public int GetVariableNumeric(string wzVariable, out long pllValue) => throw new NotImplementedException();
        public int GetVariableString(string wzVariable, IntPtr wzValue, ref int pcchValue) => throw new NotImplementedException();
        public int GetVariableVersion(string wzVariable, out long pqwValue) => throw new NotImplementedException();
        public int FormatString(string wzIn, StringBuilder wzOut, ref int pcchOut) => throw new NotImplementedException();
        public int EscapeString(string wzIn, StringBuilder wzOut, ref int pcchOut) => throw new NotImplementedException();
        public void EvaluateCondition(string wzCondition, out bool pf) => throw new NotImplementedException();
        public void SendEmbeddedError(int dwErrorCode, string wzMessage, int dwUIHint, out int pnResult) => throw new NotImplementedException();
        public void SendEmbeddedProgress(int dwProgressPercentage, int dwOverallProgressPercentage, out int pnResult) => throw new NotImplementedException();
        public void SetUpdate(string wzLocalSource, string wzDownloadSource, long qwValue, UpdateHashType hashType, byte[] rgbHash, int cbHash) => throw new NotImplementedException();
        public void SetLocalSource(string wzPackageOrContainerId, string wzPayloadId, string wzPath) => throw new NotImplementedException();
        public void SetDownloadSource(string wzPackageOrContainerId, string wzPayloadId, string wzUrl, string wzUser, string wzPassword) => throw new NotImplementedException();
        public void SetVariableNumeric(string wzVariable, long llValue) => throw new NotImplementedException();
        public void SetVariableVersion(string wzVariable, long qwValue) => throw new NotImplementedException();
        public void CloseSplashScreen() => throw new NotImplementedException();
        public int Elevate(IntPtr hwndParent) => throw new NotImplementedException();
        public void LaunchApprovedExe(IntPtr hwndParent, string wzApprovedExeForElevationId, string wzArguments, int dwWaitForInputIdleTimeout) => throw new NotImplementedException();
    }
}
