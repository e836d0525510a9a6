/*
 * Runs the game's managers outside Unity: with the persistent data folder set to a temp folder, it
 * starts the initialiser, starts a NAD session with the first argument as the API key, and prints
 * the session's state. The promotion's first image becomes an advert, which is displayed only once
 * CreateAdvert calls back. A second argument sets the game score.
 */
using System;
using System.IO;
using Template;
using UnityEngine;
using Promotion = Template.NadsManager.StartResponse.Promotion;

/// <summary>Does Unity's part and the game's calls. Arguments: the NAD API key, then a new high score if any.</summary>
public static class Program
{
    /// <summary>Runs the example.</summary>
    public static void Main(string[] args)
    {
        Application.persistentDataPath = Path.Combine(Path.GetTempPath(), "template-example");
        TemplateInitialiser initialiser = new TemplateInitialiser();
        // Start registers the managers through OnRegisterManagers, so the two acquisitions below
        // fetch managers that were set up there.
        initialiser.Start();
        NadsManager nadsManager = initialiser.AcquireManager<NadsManager>();
        PromotionManager promotionManager = initialiser.AcquireManager<PromotionManager>();

        nadsManager.StartSession(args[0]);
        Console.WriteLine("Session started: " + nadsManager.SessionStarted);
        Console.WriteLine("High score: " + nadsManager.GameScore);
        Console.WriteLine("Streak days: " + nadsManager.StreakDays);

        nadsManager.GetPromotion(promotion =>
        {
            Promotion.Asset background = promotion.GetFirstAsset(Promotion.Asset.ContentType.Image);
            promotionManager.CreateAdvert(background.src, background.id, "market://details?id=" + promotion.StoreId, () =>
            {
                Console.WriteLine("Advert: " + Path.Combine(Application.persistentDataPath, "Promo", "advert.html"));
                promotionManager.DisplayAdvert(promotion.meta.name, background.id);
                WebView.LastOpened.ReportOpened();
            });
        });

        if (args.Length > 1)
        {
            try
            {
                // If the setter throws InvalidOperationException, its message is printed instead
                // of ending the run.
                nadsManager.GameScore = int.Parse(args[1]);
            }
            catch (InvalidOperationException exception)
            {
                Console.WriteLine(exception.Message);
            }
        }
    }
}
