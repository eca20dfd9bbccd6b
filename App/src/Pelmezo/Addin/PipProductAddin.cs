using System;
using System.Collections;
using System.Collections.Generic;
using System.Windows.Forms;
using App.Licensing;
using Pelmezo.Graphics;
using Localization;

namespace Pelmezo.Addin
{
    /// <summary>
    /// Wraps the host-facing add-in, adds the chat and status commands, and ties the companion
    /// server and the pack host to the add-in's load and unload.
    /// </summary>
    public class PipProductAddin
    {
        /// <summary>
        /// KeepConnected is set when the wrapped add-in is created, so it holds before Application
        /// is assigned through either constructor.
        /// </summary>
        private readonly PelmezoProductAddin _addin = new() { KeepConnected = true };
        private PackHost _packHost;
        private IWin32Window _owner;

        public PipProductAddin()
        {
        }

        public PipProductAddin(Pelmezo.Graphics.Application application) => Application = application;

        public Pelmezo.Graphics.Application Application { get => _addin.Application; set => _addin.Application = value; }

        public string ProductName => StringTable.GetText263();

        public string ProductVersion => _addin.ProductVersion;

        /// <summary>
        /// Load entry. Wrapped in a catch-all so an exception here can never escape Load and
        /// destabilise Pelmezo's plugin host. Must never throw.
        /// </summary>
        public void Load(IWin32Window owner) => Load(owner, Array.Empty<string>());

        public void Load(IWin32Window owner, string[] args)
        {
            try
            {
                LoadPip(owner, args);
            }
            catch (Exception ex)
            {
                try { _addin.Log($"{StringTable.GetText264()}{PipLauncher.PelmezoVersion}{StringTable.GetText265()}{PipLauncher.BuildPelmezoVersion}{StringTable.GetText266()}{ex}"); } catch { }
            }
        }

        private void LoadPip(IWin32Window owner, string[] args)
        {
            // Kept for ExecuteByID, which opens the chat window only once an owner is stored.
            _owner = owner;
            _addin.Log(StringTable.GetText267() + PelmezoProductAddin.PluginVersionLabel + StringTable.GetText268());

            // The runtime Pelmezo is actually running vs the runtime PiP was built against.
            var running = PipLauncher.PelmezoVersion;
            var builtFor = PipLauncher.BuildPelmezoVersion;
            // A mismatch is only logged; loading carries on against the running runtime.
            if (running != builtFor)
                _addin.Log(StringTable.GetText269() + running + StringTable.GetText270() + builtFor);

            // Environment variables are dumped only inside a package, and only those
            // ProcessLauncher counts as system variables.
            if (ProcessLauncher.InPackage)
            {
                var loaderVars = new List<string>();
                foreach (DictionaryEntry env in Environment.GetEnvironmentVariables())
                {
                    if (ProcessLauncher.IsSystemVariable((string)env.Key))
                        loaderVars.Add($"{env.Key}{StringTable.GetText271()}{env.Value}");
                }
                _addin.Log(StringTable.GetText272() + (loaderVars.Count == 0 ? StringTable.GetText273() : string.Join(StringTable.GetText73(), loaderVars)));
            }

            var (version, build) = PipLauncher.VersionOf(typeof(PipProductAddin).Assembly);
            // The lambda reads _packHost when it is called, not now, so the snapshot reflects the pack
            // host created at the end of this method, or null before that and after Unload.
            PipLauncher.About = () => new
            {
                connectedTo = _packHost?.IsOn == true ? StringTable.GetText330() : StringTable.GetText484(),
                product = ProductName,
                version,
                build,
                running,
                builtFor,
                server = _packHost?.GetSnapshot(),
            };

            // Assigned before the server start below, so the chat window can start the server even
            // if that first attempt fails.
            PipLauncher.StartServer = PipServerLauncher.StartForChat;

            // Bring the out-of-process server up BEFORE loading against Pelmezo; starting it is
            // independent of Pelmezo.
            try
            {
                // A failure here is logged and swallowed so that loading against Pelmezo still
                // happens.
                var started = PipServerLauncher.EnsureRunning();
                _addin.Log(started);
            }
            catch (Exception ex)
            {
                _addin.Log(StringTable.GetText274() + ex.Message);
            }

            _addin.Load(owner, args);

            // Created after _addin.Load so the Application getter it is given returns what that
            // load set up.
            _packHost = new PackHost(() => _addin.Application, _addin.Log);
            _packHost.StartTimer();

            // The window opens at load unless the saved choice says it was hidden.
            if (PipLauncher.ShowOnLoad)
            {
                try { _addin.Log(PipLauncher.Show(owner)); }
                catch (Exception ex) { _addin.Log(StringTable.GetText104() + ex.Message); }
            }
        }

        /// <summary>
        /// Checks whether the product can be unloaded.
        /// </summary>
        /// <returns><c>True</c> if there are no blocks to unloading, otherwise <c>False</c>.</returns>
        public bool Unloading() => false;

        /// <summary>
        /// Unloads the product.
        /// </summary>
        public void Unload()
        {
            try
            {
                // Disposed before the wrapped add-in unloads, so the timer stops before the
                // Application it reads goes away.
                _packHost?.Dispose();
                _packHost = null;
                _addin.Unload();
            }
            catch (Exception ex)
            {
                try { _addin.Log(StringTable.GetText275() + ex.Message); } catch { }
            }

            // The plugin is going away; don't leave the host holding delegates that capture
            // this instance.
            PipLauncher.About = null;
            PipLauncher.StartServer = null;
        }

        /// <summary>
        /// Used to get the menu items from the Add-in.
        /// </summary>
        /// <param name="commandIds">Output. The list of command IDs.</param>
        /// <param name="commandNames">Output. The list of command Names.</param>
        /// <remarks>
        /// The command IDs and command Names are 1:1 matched, and should be the same length.
        /// Index 0 of command IDs correlates with index 0 of command names.
        /// </remarks>
        public void GetCommands(ref string[] commandIds, ref string[] commandNames)
        {
            // Both arrays list the chat command then the status command, in the same order;
            // ExecuteByID compares against the same two IDs.
            commandIds = new[] { StringTable.GetText276(), StringTable.GetText277() };
            commandNames = new[] { StringTable.GetText278(), StringTable.GetText279() };
        }

        /// <summary>
        /// Executes the chosen command.
        /// </summary>
        /// <param name="commandId">The command ID to execute.</param>
        public void ExecuteByID(string commandId)
        {
            if (commandId == StringTable.GetText276())
            {
                // A null owner skips the window silently; an exception from Show is logged rather
                // than thrown into the host.
                try { if (_owner != null) _addin.Log(PipLauncher.Show(_owner)); }
                catch (Exception ex) { _addin.Log(StringTable.GetText104() + ex.Message); }
            }
            else if (commandId == StringTable.GetText277())
            {
                // Find and a TCP probe run on the UI thread here, so the box can take up to the
                // probe's 400 ms timeout to appear.
                System.Windows.Forms.MessageBox.Show(
                    StringTable.GetText267() + PelmezoProductAddin.PluginVersionLabel + StringTable.GetText116() +
                    StringTable.GetText280() + (_addin.IsBridgeConnected ? StringTable.GetText282() : StringTable.GetText281()) + StringTable.GetText116() +
                    StringTable.GetText283() + (_packHost?.Status ?? StringTable.GetText284()) + StringTable.GetText116() +
                    StringTable.GetText285() + PipServerLauncher.Describe() + StringTable.GetText116() +
                    StringTable.GetText286(),
                    StringTable.GetText263());
            }
        }
    }
}
