/*
 * Exercises NadsManager's session start, promotions, score and streak against the local NAD
 * server, reading what was sent from server.Requests and what was kept from PlayerPrefs.
 * PlayerPrefs outlives each TemplateInitialiser, so a later Start in the same test sees what an
 * earlier one stored. A start on the same connect day sends nothing, so tests set NADS_ConnectDay
 * to 0 to force the next start to connect again.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.Json.Nodes;
using UnityEngine;
using Xunit;
using Promotion = Template.NadsManager.StartResponse.Promotion;

namespace Template.Tests
{
    public sealed class NadsTests : TestHost
    {
        [Fact]
        public void StartSessionStoresThePlayerAndThePromotions()
        {
            NadServer.Server server = StartServer();
            NadsManager nadsManager = Start().AcquireManager<NadsManager>();
            bool readyRaised = false;
            nadsManager.readyEvent += () => readyRaised = true;

            nadsManager.StartSession(ApiKey);

            Assert.True(nadsManager.SessionStarted && nadsManager.Ready && readyRaised);
            // With nothing stored yet, X-Player-Id goes out empty and exactly one request is made.
            Assert.Equal("GET /api/1.0/start?v=1 X-Api-Key=" + ApiKey + " X-Device-Id=" + SystemInfo.deviceUniqueIdentifier + " X-Player-Id=", server.Requests.Single());
            Assert.Equal(0, nadsManager.GameScore);
            Assert.True(PlayerPrefs.HasKey("NADS_Promotions"));

            // The next day the stored player id goes with the start
            PlayerPrefs.SetInt("NADS_ConnectDay", 0);
            StartSession(ApiKey);
            // The player id sent here was stored from the first start's reply, as the non-empty
            // check below confirms.
            Assert.EndsWith("X-Player-Id=" + PlayerPrefs.GetString("NADS_PlayerID"), server.Requests.Last());
            Assert.NotEqual("", PlayerPrefs.GetString("NADS_PlayerID"));
        }

        [Fact]
        public void GetPromotionGivesTheFirstPromotionThenTheOneKept()
        {
            StartServer();
            Promotion promotion = null;
            StartSession(ApiKey).GetPromotion(given => promotion = given);

            Assert.Equal("Tower Stack", promotion.meta.name);
            Assert.Equal("com.example.towerstack", promotion.StoreId);
            Assert.Equal(Promotion.Meta.Orienation.Portrait, promotion.meta.orientation);
            Assert.Equal("https://promo-api.example/images/portrait.jpg", promotion.GetFirstAsset(Promotion.Asset.ContentType.Image).src);

            // A restart with no session gives the promotion kept in PlayerPrefs
            Promotion kept = null;
            // This manager never starts a session, yet GetPromotion still answers from
            // NADS_Promotions. The kept form holds a single asset and keeps the orientation.
            Start().AcquireManager<NadsManager>().GetPromotion(given => kept = given);
            Assert.Equal("towerstack", kept.assetList.Single().id);
            Assert.Equal(Promotion.Meta.Orienation.Portrait, kept.meta.orientation);
        }

        [Fact]
        public void GameScoreComesFromTheServerAndOnlyAHigherOneIsPosted()
        {
            NadServer.Server server = StartServer();
            PlayerPrefs.SetString("NADS_PlayerID", "returning-player");
            NadsManager nadsManager = StartSession(ApiKey);
            Assert.Equal(120, nadsManager.GameScore);

            // Setting the same score, 120, is refused with an exception and nothing is posted, so
            // the request list still holds only the start.
            Assert.Throws<InvalidOperationException>(() => nadsManager.GameScore = 120);
            Assert.Single(server.Requests);

            nadsManager.GameScore = 150;
            Assert.StartsWith("POST /api/1.0/score?v=1 ", server.Requests.Last());

            PlayerPrefs.SetInt("NADS_ConnectDay", 0);
            // With a new day forced, the server now returns 150, so the posted score was recorded
            // there and replaces 120.
            Assert.Equal(150, StartSession(ApiKey).GameScore);

            // A restart the same day starts no session: a higher score is kept but not sent
            NadsManager sameDay = StartSession(ApiKey);
            sameDay.GameScore = 200;
            Assert.Equal(200, sameDay.GameScore);
            // Three requests: the first start, the POST of 150 and the forced-day start. The
            // same-day start and the score of 200 send nothing.
            Assert.Equal(3, server.Requests.Count);
        }

        [Fact]
        public void StreakDaysComeFromTheServerThenFromPlayerPrefs()
        {
            StartServer();
            PlayerPrefs.SetString("NADS_PlayerID", "returning-player");

            // The server gives 4 for returning-player. The second Start starts no session, so its
            // 4 can only come from what the first one stored.
            Assert.Equal(4, StartSession(ApiKey).StreakDays);
            Assert.Equal(4, Start().AcquireManager<NadsManager>().StreakDays);
        }

        [Fact]
        public void StartSessionSendsNothingWithoutAKeyOrTheSameDayAndIsNotReadyForAnUnknownKey()
        {
            NadServer.Server server = StartServer();
            NadsManager nadsManager = StartSession(string.Empty);
            Assert.Empty(server.Requests);

            // The unknown key does reach the server, yet it leaves the manager not ready.
            nadsManager.StartSession("unknown-key");
            Assert.False(nadsManager.Ready);

            StartSession(ApiKey);
            nadsManager = StartSession(ApiKey);
            nadsManager.StartSession(ApiKey);
            // Two requests in all: the unknown key and the first ApiKey start. The failed start
            // did not use up the day but the successful one did, so both later starts send
            // nothing, whether on a new manager or on the same one.
            Assert.Equal(2, server.Requests.Count);
        }

        [Theory]
        [InlineData("meta")]
        [InlineData("assets")]
        public void PromotionsWithOneInvalidAreNotKept(string missing)
        {
            JsonNode data = JsonNode.Parse(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "nad-data.json")));
            // Index 1 is the second promotion, so the first stays valid. The whole list is still
            // dropped: GetPromotion stays silent and NADS_Promotions is left unset, while the
            // session still counts as ready.
            data["promotions"][1].AsObject().Remove(missing);
            File.WriteAllText(Path.Combine(DataPath, "nad-data.json"), data.ToJsonString());
            StartServer(Path.Combine(DataPath, "nad-data.json"));

            NadsManager nadsManager = StartSession(ApiKey);

            Assert.True(nadsManager.Ready);
            // Assert.Fail can only fire if the callback runs during the call.
            nadsManager.GetPromotion(promotion => Assert.Fail("No promotion is kept"));
            Assert.False(PlayerPrefs.HasKey("NADS_Promotions"));
        }
    }
}
