/*
 * Drives PromotionManager end to end against the local NAD server that TestHost starts. A session
 * and GetPromotion supply the promotion, CreateAdvert writes the advert page and its images under
 * the test's own data folder, and DisplayAdvert opens that page in a WebView. Results are checked
 * right after each call, so these tests rely on the callbacks running before the call returns.
 */
using System;
using System.IO;
using Xunit;
using Promotion = Template.NadsManager.StartResponse.Promotion;

namespace Template.Tests
{
    public sealed class AdvertTests : TestHost
    {
        [Fact]
        public void CreateAdvertWritesThePageAndItsImagesAndDownloadsTheBackgroundOnce()
        {
            NadServer.Server server = StartServer();
            TemplateInitialiser initialiser = Start();
            Promotion promotion = null;
            initialiser.AcquireManager<NadsManager>().StartSession(ApiKey);
            initialiser.AcquireManager<NadsManager>().GetPromotion(given => promotion = given);
            Promotion.Asset background = promotion.GetFirstAsset(Promotion.Asset.ContentType.Image);
            PromotionManager promotionManager = initialiser.AcquireManager<PromotionManager>();
            int completions = 0;

            // The background file is named from the asset id, not from its source: id "towerstack"
            // with source …/images/portrait.jpg becomes Promo/towerstack.jpg, and the asserts
            // below check that name against the page and the served bytes.
            promotionManager.CreateAdvert(background.src, background.id, "market://details?id=" + promotion.StoreId, () => completions++);

            Assert.Equal(1, completions);
            string html = File.ReadAllText(Path.Combine(DataPath, "Promo", "advert.html"));
            Assert.Contains("src=\"towerstack.jpg\"", html);
            Assert.Contains("href=\"market://details?id=com.example.towerstack\"", html);
            Assert.True(File.Exists(Path.Combine(DataPath, "Promo", "images", "close.png")));
            Assert.Equal(File.ReadAllBytes(Path.Combine(AppContext.BaseDirectory, "images", "portrait.jpg")), File.ReadAllBytes(Path.Combine(DataPath, "Promo", "towerstack.jpg")));

            // A second CreateAdvert for the same background still completes. The single GET
            // /images/ request asserted below shows that the stored file is reused and not
            // downloaded again.
            promotionManager.CreateAdvert(background.src, background.id, "market://details?id=" + promotion.StoreId, () => completions++);
            Assert.Equal(2, completions);
            Assert.Single(server.Requests, request => request.StartsWith("GET /images/"));
        }

        [Fact]
        public void DisplayAdvertOpensThePageAndLogsServedThenClicked()
        {
            StartServer();
            PromotionManager promotionManager = Start().AcquireManager<PromotionManager>();
            WebView openedBefore = WebView.LastOpened;
            // Each test has a fresh data folder, so no advert.html exists yet and nothing new may
            // become LastOpened. Comparing with the earlier value matters because LastOpened is
            // static and may still hold a view from another test.
            promotionManager.DisplayAdvert("Tower Stack", "towerstack");
            Assert.Same(openedBefore, WebView.LastOpened);

            promotionManager.CreateAdvert("https://promo-api.example/images/portrait.jpg", "towerstack", "market://details?id=com.example.towerstack", () => { });
            promotionManager.DisplayAdvert("Tower Stack", "towerstack");
            WebView webView = WebView.LastOpened;
            Assert.Equal(new[] { "file://" + Path.Combine(DataPath, "Promo", "advert.html"), "Tower Stack", "Close" }, new[] { webView.Url, webView.Title, webView.CloseText });

            // Analytics events go to the console, so output is captured only around the two device
            // reports and restored before asserting. Served comes from the opened report and
            // Clicked from the store tap.
            TextWriter standardOutput = Console.Out;
            StringWriter log = new StringWriter();
            Console.SetOut(log);
            webView.ReportOpened();
            webView.ReportStoreTapped("market://details?id=com.example.towerstack");
            Console.SetOut(standardOutput);
            string logged = "Analytics event Promotion: state={0}, title=Tower Stack, backgroundId=towerstack" + Environment.NewLine;
            Assert.Equal(string.Format(logged, "Served") + string.Format(logged, "Clicked"), log.ToString());
        }
    }
}
