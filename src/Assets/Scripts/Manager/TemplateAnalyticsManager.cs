using System.Collections.Generic;
using UnityEngine.Analytics;

namespace Template
{
    /// <summary>Sends the game's analytics events.</summary>
    public sealed class TemplateAnalyticsManager : NeonPlay.Manager
    {
        /// <summary>What happened to a promotion.</summary>
        public enum PromotionState
        {
            Served,
            Clicked
        }

        /// <summary>Send one event for the promotion, with its state, title and background id.</summary>
        public void LogPromotion(PromotionState state, string title, string backgroundId)
        {
            Dictionary<string, object> eventData = new Dictionary<string, object>();
            eventData["state"] = state.ToString();
            eventData["title"] = title;
            eventData["backgroundId"] = backgroundId;

            Analytics.CustomEvent("Promotion", eventData);
        }
    }
}
