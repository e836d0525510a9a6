// Stand-in for the NAD promotions server: a small HTTP server on 127.0.0.1 that keeps its players in memory. Its games
// (API key to bundle id), a returning player (its streak given in days up to yesterday) and its promotions come from
// nad-data.json beside it; images/ holds the promotions' blank placeholder images.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.Json.Nodes;
using System.Threading;

namespace NadServer
{
    /// <summary>The NAD stand-in, answering on 127.0.0.1 at a port.</summary>
    public sealed class Server : IDisposable
    {
        private const string DateFormat = "yyyy-MM-dd HH:mm";

        private readonly HttpListener listener = new HttpListener();
        private readonly JsonObject games;
        private readonly JsonObject players;
        private readonly JsonObject promotions = new JsonObject();

        /// <summary>The requests received, a line each: method, path and query, and the headers that it reads.</summary>
        public readonly List<string> Requests = new List<string>();

        /// <summary>Loads the data file and starts answering on the port.</summary>
        public Server(int port, string dataPath)
        {
            JsonObject data = JsonNode.Parse(File.ReadAllText(dataPath)).AsObject();
            games = data["games"].AsObject();
            players = data["players"].AsObject();
            foreach (KeyValuePair<string, JsonNode> player in players)
            {
                player.Value["id"] = player.Key;
                player.Value["streakStart"] = FormatDate(DateTime.UtcNow.AddDays(-(int)player.Value["streakDays"]));
                player.Value["streakLastUpdated"] = FormatDate(DateTime.UtcNow.AddDays(-1));
            }

            foreach (JsonNode promotion in data["promotions"].AsArray())
            {
                promotions[promotions.Count.ToString()] = promotion.DeepClone();
            }

            listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
            listener.Start();
            new Thread(Serve) { IsBackground = true }.Start();
        }

        /// <summary>Runs the server at the port given on the command line until it is stopped.</summary>
        public static void Main(string[] args)
        {
            using (Server server = new Server(int.Parse(args[0]), Path.Combine(AppContext.BaseDirectory, "nad-data.json")))
            {
                Console.WriteLine("NAD stand-in on http://127.0.0.1:" + args[0] + "/");
                Thread.Sleep(Timeout.Infinite);
            }
        }

        /// <summary>Stops the server.</summary>
        public void Dispose()
        {
            listener.Close();
        }

        private void Serve()
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = listener.GetContext();
                }
                catch (Exception)
                {
                    return;
                }

                HttpListenerRequest request = context.Request;
                string line = request.HttpMethod + " " + request.Url.PathAndQuery + " X-Api-Key=" + request.Headers["X-Api-Key"] + " X-Device-Id=" + request.Headers["X-Device-Id"] + " X-Player-Id=" + request.Headers["X-Player-Id"];
                Console.WriteLine(line);
                Requests.Add(line);

                byte[] body = Answer(request, context.Response);
                context.Response.OutputStream.Write(body, 0, body.Length);
                context.Response.Close();
            }
        }

        private byte[] Answer(HttpListenerRequest request, HttpListenerResponse response)
        {
            string path = request.Url.AbsolutePath;
            string imagePath = Path.Combine(AppContext.BaseDirectory, "images", Path.GetFileName(path));
            if (path.StartsWith("/images/") && File.Exists(imagePath))
            {
                return File.ReadAllBytes(imagePath);
            }

            string apiKey = request.Headers["X-Api-Key"];
            string playerId = request.Headers["X-Player-Id"] ?? string.Empty;
            if (apiKey == null || !games.ContainsKey(apiKey))
            {
                response.StatusCode = 401;
                return Encoding.UTF8.GetBytes("Unknown API key");
            }

            string bundleId = (string)games[apiKey];
            if (path == "/api/1.0/start" && request.QueryString["v"] == "1")
            {
                JsonObject player = players.ContainsKey(playerId) ? players[playerId].AsObject() : CreatePlayer();
                JsonArray deviceIds = player["deviceIds"].AsArray();
                if (!deviceIds.Any(deviceId => (string)deviceId == request.Headers["X-Device-Id"]))
                {
                    deviceIds.Add(request.Headers["X-Device-Id"]);
                }

                // The streak goes on from yesterday and starts again after a day missed
                DateTime now = DateTime.UtcNow;
                DateTime lastUpdated = DateTime.ParseExact((string)player["streakLastUpdated"], DateFormat, CultureInfo.InvariantCulture);
                if ((now.Date - lastUpdated.Date).Days > 1)
                {
                    player["streakStart"] = FormatDate(now);
                }

                player["streakLastUpdated"] = FormatDate(now);
                GetGameModel(player, bundleId);

                JsonObject answer = player.DeepClone().AsObject();
                answer["promo"] = promotions.DeepClone();
                return Encoding.UTF8.GetBytes(answer.ToJsonString());
            }

            if (path == "/api/1.0/score" && request.HttpMethod == "POST" && players.ContainsKey(playerId))
            {
                JsonObject gameModel = GetGameModel(players[playerId].AsObject(), bundleId);
                int score = (int)JsonNode.Parse(new StreamReader(request.InputStream).ReadToEnd())["score"];
                gameModel["highScore"] = Math.Max(score, (int)gameModel["highScore"]);
                return Encoding.UTF8.GetBytes("{}");
            }

            response.StatusCode = 404;
            return Encoding.UTF8.GetBytes("Not found");
        }

        private static string FormatDate(DateTime date)
        {
            return date.ToString(DateFormat, CultureInfo.InvariantCulture);
        }

        private JsonObject CreatePlayer()
        {
            string id = Guid.NewGuid().ToString("N");
            players[id] = new JsonObject
            {
                ["id"] = id,
                ["createdDate"] = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss.ffffff", CultureInfo.InvariantCulture),
                ["streakStart"] = FormatDate(DateTime.UtcNow),
                ["streakLastUpdated"] = FormatDate(DateTime.UtcNow),
                ["deviceIds"] = new JsonArray(),
                ["playerGameModels"] = new JsonArray()
            };
            return players[id].AsObject();
        }

        private static JsonObject GetGameModel(JsonObject player, string bundleId)
        {
            JsonArray gameModels = player["playerGameModels"].AsArray();
            foreach (JsonNode gameModel in gameModels)
            {
                if ((string)gameModel["gameBundleId"] == bundleId)
                {
                    return gameModel.AsObject();
                }
            }

            gameModels.Add(new JsonObject { ["gameBundleId"] = bundleId, ["highScore"] = 0 });
            return gameModels[gameModels.Count - 1].AsObject();
        }
    }
}
