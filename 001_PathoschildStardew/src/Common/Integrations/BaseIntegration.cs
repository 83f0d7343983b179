using System;
using System.Diagnostics.CodeAnalysis;
using StardewModdingAPI;

namespace Pathoschild.Stardew.Common.Integrations
{
    /// <summary>Base implementation for a mod integration.</summary>
    /// <typeparam name="TApi">The mod API interface.</typeparam>
    internal abstract class BaseIntegration<TApi> : BaseIntegration
        where TApi : class
    {
        /*********
        ** Accessors
        *********/
        /// <summary>The mod's API instance.</summary>
        public TApi? ModApi { get; }

        /// <inheritdoc />
        [MemberNotNullWhen(true, nameof(BaseIntegration<TApi>.ModApi))]
        public override bool IsLoaded => this.ModApi != null;


        /*********
        ** Public methods
        *********/
        /// <summary>Construct an instance.</summary>
        /// <param name="label">A human-readable label for the mod.</param>
        /// <param name="modID">The unique mod ID.</param>
        /// <param name="minVersion">The minimum version of the mod to integrate with.</param>
        /// <param name="modRegistry">The SMAPI mod registry.</param>
        /// <param name="monitor">Encapsulates monitoring and logging.</param>
        protected BaseIntegration(string label, string modID, string minVersion, IModRegistry modRegistry, IMonitor monitor)
            : base(label, modID, minVersion, modRegistry, monitor)
        {
            // This must read base.IsLoaded. The override of IsLoaded here checks ModApi, which is
            // still null at this point, so it would always be false and the API would never be
            // fetched.
            if (base.IsLoaded)
                this.ModApi = this.GetValidatedApi<TApi>();
        }

        /// <summary>Assert that the mod is loaded.</summary>
        /// <exception cref="InvalidOperationException">The integration isn't loaded.</exception>
        [MemberNotNull(nameof(BaseIntegration<TApi>.ModApi))]
        protected override void AssertLoaded()
        {
            // IsLoaded is true only when ModApi is non-null. Passing this check therefore lets
            // callers use ModApi without a null check, as the MemberNotNull attribute declares.
            if (!this.IsLoaded)
                throw new InvalidOperationException($"The {this.Label} integration isn't loaded.");
        }
    }
}
