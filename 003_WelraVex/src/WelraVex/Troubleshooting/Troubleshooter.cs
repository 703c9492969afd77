using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using WelraVex.Extensions;
using Resolution = WelraVex.Troubleshooting.TroubleshootingResolution.Resolution;

namespace WelraVex.Troubleshooting
{
    /// <summary>
    /// Runs the troubleshooter modules on an error for the error dialog.
    /// </summary>
    internal static class Troubleshooter
    {
        /// <summary>
        /// The modules, most specific first. Modules are made per error: some start their work when made.
        /// </summary>
        internal static Func<State, IEnumerable<IModule<State, TroubleshootingResolution>>> Modules = state =>
            new IModule<State, TroubleshootingResolution>[]
            {
                new GitBranchMissingTroubleshooter(),
                new GitHubTroubleshooter(),
                new KbSearchTroubleshooter(state),
                new UpdateCheckTroubleshooter(),
                new ContactSupportTroubleshooter(),
            };

        public static Task<List<TroubleshootingResolution>> Troubleshoot(State state, CancellationToken cancellationToken)
        {
            return Troubleshoot(state, Modules(state), cancellationToken);
        }

        /// <summary>
        /// Runs every module that supports the error, all at once. The findings come back with
        /// what resolves the error first, then suggestions, then what stayed unresolved; within
        /// each, in the modules' order. A module that fails is logged and left out.
        /// </summary>
        internal static async Task<List<TroubleshootingResolution>> Troubleshoot(State state,
            IEnumerable<IModule<State, TroubleshootingResolution>> modules, CancellationToken cancellationToken)
        {
            var running = modules
                .Where(module => IsSupported(module, state))
                .Select(module => Run(module, state, cancellationToken))
                .ToList();
            var results = await Task.WhenAll(running).ConfigureAwait(false);
            return results
                .Where(result => result != null)
                .Select((result, index) => (result, index))
                .OrderBy(x => Rank(x.result.Result))
                .ThenBy(x => x.index)
                .Select(x => x.result)
                .ToList();
        }

        private static int Rank(Resolution resolution)
        {
            switch (resolution)
            {
                case Resolution.Resolved:
                    return 0;
                case Resolution.Suggestion:
                    return 1;
                default:
                    return 2;
            }
        }

        private static bool IsSupported(IModule<State, TroubleshootingResolution> module, State state)
        {
            try
            {
                return module.IsSupported(state);
            }
            catch (Exception ex)
            {
                ExceptionHandler.Log(ex, "Troubleshooter.IsSupported." + module.GetType().Name, alertUser: false);
                return false;
            }
        }

        private static async Task<TroubleshootingResolution> Run(IModule<State, TroubleshootingResolution> module,
            State state, CancellationToken cancellationToken)
        {
            try
            {
                return await module.Execute(state, cancellationToken).ConfigureAwait(false);
            }
            catch (Exception ex) when (!ex.IsCancellation())
            {
                ExceptionHandler.Log(ex, "Troubleshooter.Execute." + module.GetType().Name, alertUser: false);
                return null;
            }
        }
    }
}
