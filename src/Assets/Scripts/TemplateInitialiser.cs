using UnityEngine;

namespace Template
{
    /// <summary>The start of the game: registers its managers, which the framework then initialises.</summary>
    public sealed class TemplateInitialiser : NeonPlay.Initialiser
    {
        /// <summary>The device's id.</summary>
        public string DeviceId
        {
            get { return SystemInfo.deviceUniqueIdentifier; }
        }

        /// <summary>The registered analytics manager.</summary>
        public TemplateAnalyticsManager AnalyticsManager { get; private set; }

        protected override void OnRegisterManagers()
        {
            AnalyticsManager = AcquireManager<TemplateAnalyticsManager>();
            AcquireManager<TemplateDataManager>();
            AcquireManager<NadsManager>();
            AcquireManager<PromotionManager>();
        }
    }
}
