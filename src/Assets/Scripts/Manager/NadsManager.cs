/*
 * Talks to a promotions REST server at most once per UTC day. StartSession creates a REST client
 * and sends a GET to the start endpoint. On success it stores the returned player id, the game
 * entry matching this app's bundle id and the promotion list, then records today's day number.
 * Player id, connect day, streak length and promotions persist in PlayerPrefs, so later launches
 * can read promotions and streak without a new response. Both SendRequest overloads build requests
 * through CreateRequest, which needs the client made by StartSession. GetPromotion waits on
 * readyEvent when a session is running but the start response has not arrived yet.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using NeonPlay;
using NeonPlay.Networking;
using UnityEngine;

namespace Template
{
    /// <summary>
    /// Handles communication with the NAD server.
    /// </summary>
    public sealed class NadsManager : NeonPlay.Manager
    {
        // Webserver Urls
        private const string BaseUrl = "https://promo-api.example";

        // Constant keys
        private const string NadsKey = "NADS";
		private const string PlayerIdKey = "PlayerID";
        private const string ConnectDayKey = "ConnectDay";
        private const string StreakDaysKey = "StreakDays";
        private const string PromotionsKey = "Promotions";

        // NAD 2.0 keys
        private const string NadsPlayerIdKey = NadsKey + "_" + PlayerIdKey;
        private const string NadsConnectDayKey = NadsKey + "_" + ConnectDayKey;
        private const string NadsStreakDaysKey = NadsKey + "_" + StreakDaysKey;
        private const string NadsPromotionsKey = NadsKey + "_" + PromotionsKey;
        
        private RestManager restManager;
        private RestManager.IClient client;
        private StartResponse startResponse;

        private JsonSerialiser jsonSerialiser;
        
        /// <summary>
        /// Kept from StartSession so CreateRequest can add them as headers to every request sent
        /// through this client.
        /// </summary>
        private string apiKey;
        private string deviceId;
        
        private StartResponse.Game currentGameModel;
        /// <summary>
        /// Created in OnInitialise and used by TryParseDate, so dates can only be parsed after
        /// initialisation.
        /// </summary>
        private CultureInfo enUsCulture;
		private StartResponse.Promotion[] promotionList;
        
        public event Action readyEvent;

        private TemplateInitialiser TemplateInitialiser
        {
            get { return (TemplateInitialiser)Initialiser; }
        }
        
        protected override void OnRegister()
        {
            base.OnRegister();
            
            restManager = Initialiser.AcquireManager<RestManager>();
            
            jsonSerialiser = new JsonSerialiser();
        }
        
        /// <summary>
        /// True if the player ID has been set in the PlayerPrefs
        /// </summary>
        private bool HasPlayerId
        {
            get { return PlayerPrefs.HasKey(NadsPlayerIdKey); }
        }

		/// <summary>
		/// True if the player has started a session today
		/// </summary>
		public bool SessionStarted
		{
			// The client is assigned in StartSession and never cleared here, so after the first
			// accepted StartSession call this stays true for the rest of the run, even before any
			// response arrives.
			get { return client != null; }
		}

		/// <summary>
		/// Start the game session, providing the game's API key.
		/// This must be called before any other NADS methods.
		/// </summary>
		/// <param name="gameApiKey">Game API key, provided by NAD</param>
		public void StartSession(string gameApiKey)
		{
			// A null or empty key, an existing client, or a stored connect day equal to today
			// makes the call do nothing.
			if (!string.IsNullOrEmpty(gameApiKey) && CanStartSession)
			{
			    apiKey = gameApiKey;
				deviceId = TemplateInitialiser.DeviceId;
				
                // Response JSON is read with the same serialiser the requests use, so both
                // directions share one setting.
                client = restManager.CreateClient(BaseUrl, RestManager.SubSystem.RestSharp, true);
                client.AddResponseSerialiser(jsonSerialiser);
				
				// The connect day is saved only once the start request succeeds. If it fails, the
				// day is not recorded, so the next launch tries again. This run cannot retry,
				// because the client is already set.
				SendStart(() =>
				{
				    DidStartSession();
				});
			}
		}
        
        private string PlayerId
        {
            get { return PlayerPrefs.GetString(NadsPlayerIdKey); }
            set
            {
                PlayerPrefs.SetString(NadsPlayerIdKey, value);
                PlayerPrefs.Save();
            }
        }
        
        /// <summary>
        /// Send a request to the /start endpoint for this player.
        /// </summary>
        private void SendStart(Action onComplete)
        {
            // The order inside the success handler matters. startResponse is set first so Ready is
            // true. The player id is stored so later requests carry it. onComplete then records
            // the day, and readyEvent fires last so waiting GetPromotion calls see the stored
            // promotions.
            SendRequest<StartResponse>("api/1.0/start", RestManager.RequestMethod.Get, onSuccess: data =>
            {
                startResponse = data;
                
                // Store the player id
                PlayerId = startResponse.id;

                StoreCurrentGameModel();
                
                // Store the promotions
                StorePromotions();

                if (onComplete != null)
                {
                    onComplete();
                }
                
                // Ready is false here only if the response data was null. In that case the waiting
                // listeners are not run.
                if (Ready && readyEvent != null)
                {
                    readyEvent();
                }
            });
        }
        
        private void StoreCurrentGameModel()
        {
            // Takes the first entry whose bundle id matches this app. If none matches,
            // currentGameModel keeps its previous value.
            foreach (StartResponse.Game game in startResponse.playerGameList)
            {
                if (game.gameBundleId == NeonPlay.ApplicationHelper.BundleIdentifier)
                {
                    currentGameModel = game;
                    break;
                }
            }
        }

        /// <summary>
        /// True if the /start response has been received
        /// </summary>
        public bool Ready
        {
            get { return startResponse != null; }
        }

        /// <summary>
        /// Get a random available promotion
        /// </summary>
        /// <param name="onComplete">Called on successfl promotion response received</param>
		public void GetPromotion(Action<StartResponse.Promotion> onComplete)
		{
		    // A session is running but the start response has not arrived. The handler re-runs
		    // GetPromotion once readyEvent fires, then unsubscribes itself so it runs only once.
		    if (SessionStarted && !Ready)
		    {
		        Action onReady = null;
		        onReady = () =>
		        {
                    GetPromotion(onComplete);
		            readyEvent -= onReady;
		        };
		        readyEvent += onReady;
		    }
		    else
		    {
                // Reload the promotions from local storage
                if (promotionList == null && PlayerPrefs.HasKey(NadsPromotionsKey))
                {
                    string stringData = PlayerPrefs.GetString(NadsPromotionsKey);
                    StartResponse.Promotion[] promotions = NeonPlay.Json.JsonDotNetHelper.DeserialiseObject<StartResponse.Promotion[]>(stringData, false, NeonPlay.Json.JsonTypeHandling.Auto);
                    if (promotions != null && promotions.Length > 0)
                    {
                        promotionList = promotions;
                    }
                }

                // With no promotions in memory or storage, onComplete is never called.
                if (promotionList != null)
		        {
		            // For now, show the first promotion in the list
		            onComplete(promotionList[0]);
		        }
		    }
        }

		/// <summary>
		/// Gets/sets the game score. The score can only be set if it is higher than the previous score.
		/// The current score is initialised from the last known score on the server.
		/// </summary>
		public int GameScore
		{
			get
			{
				if (currentGameModel != null)
				{
					return currentGameModel.highScore;
				}

				return 0;
			}

			set
			{
				// The comparison uses the current high score, or 0 with no game model. For
				// example, with a high score of 50, setting 40 or 50 throws, while setting 60
				// posts 60 and then stores it locally.
				if (value <= GameScore)
				{
					throw new System.InvalidOperationException("Cannot set the score to less than or equal to the previous score");
				}
			
				// The score is sent before the local value changes. Without a session, SendScore
				// returns silently, but the local high score is still raised.
				SendScore(value);

				if (currentGameModel == null)
				{
					currentGameModel = new StartResponse.Game();
				}
				
				currentGameModel.highScore = value;
			}
		}
		
		/// <summary>
		/// Send the score to the server, once a session has started today
		/// </summary>
		/// <param name="score">Score.</param>
		private void SendScore(int score)
		{
			if (!SessionStarted)
			{
				return;
			}

			ScoreRequest request = new ScoreRequest(score);
			// The body is serialised with the wire serialiser as a JSON object whose only field is
			// the score.
			SendRequest("api/1.0/score", RestManager.RequestMethod.Post, body: request);
		}

        // Promotions

        private void StorePromotions()
        {
            StartResponse.Promotion[] promotionArray = null;
            
            // Ensure the keys are split into 0->n 
            int max = startResponse.promotionMap.Count;
            if (max > 0)
            {
                promotionArray = new StartResponse.Promotion[max];
            
                // Store the promotions
                foreach (string stringKey in startResponse.promotionMap.Keys)
                {
                    int arrayKey;
                    if (int.TryParse(stringKey, out arrayKey) && (arrayKey >= 0) && (arrayKey < max))
                    {
                        promotionArray[arrayKey] = startResponse.promotionMap[stringKey];
                    }
                }
            
                // Ensure all promotions are valid - this is due to the fact that the promotions are streamed from a web
                // site. Ignore any promotion data that isn't valid.
                foreach (StartResponse.Promotion promotion in promotionArray)
                {
                    // Any null slot or incomplete entry ends the method here. Nothing is saved,
                    // and promotionList keeps its previous value.
                    if (promotion == null || promotion.assetList == null || promotion.meta == null)
                    {
                        return;
                    }
                }
                
                // Store the promotion data in the player prefs for retrieval
                string jsonData = NeonPlay.Json.JsonDotNetHelper.SerialiseObject(promotionArray, false, NeonPlay.Json.JsonTypeHandling.Auto, false);
                PlayerPrefs.SetString(NadsPromotionsKey, jsonData);
                PlayerPrefs.Save();
            }
            
            // Reached with an empty map too, which sets promotionList to null.
            promotionList = promotionArray;
        }

		#region Internal Implementation Details

		// DateTime Helpers

        private int GetDay(DateTime dateTime)
        {
            TimeSpan timeSpan = dateTime - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
            // Whole days since the Unix epoch. Integer division truncates, so 129600 seconds (1.5
            // days) gives day 1.
            return (int)timeSpan.TotalSeconds / (60*60*24);
        }

        private int DayNow
        {
            get { return GetDay(DateTime.UtcNow); }
        }

        private bool CanStartSession
        {
            get
            {
                if (!SessionStarted)
                {
                    // A missing key gives 0, the epoch day, which differs from the current day, so
                    // a first launch can start a session.
                    int lastConnectDay = PlayerPrefs.GetInt(NadsConnectDayKey, 0);
                    if (DayNow != lastConnectDay)
                    {
                        return true;
                    }
                }
                
                return false;
            }
        }

        private void DidStartSession()
        {
            PlayerPrefs.SetInt(NadsConnectDayKey, DayNow);
            PlayerPrefs.Save();
        }
        
        // Streak days

        public int? cachedStreakDays;
        
        public int StreakDays
        {
            get
            {
                // The value is computed once per run. If it is read before the start response
                // arrives, the stored value (0 when absent) is cached and kept even after the
                // response comes in.
                if (cachedStreakDays == null)
                {
                    if (startResponse != null)
                    {
                        DateTime streakStart, streakLastUpdated;
                        if (TryParseDate(startResponse.streakStart, out streakStart) &&
                            TryParseDate(startResponse.streakLastUpdated, out streakLastUpdated))
                        {
                            int startDay = GetDay(streakStart);
                            int endDay = GetDay(streakLastUpdated);
                            
                            // The streak length is the difference between the two day numbers. For
                            // example, a start on day 100 and a last update on day 103 give 3.
                            cachedStreakDays = endDay - startDay;
                            
                            PlayerPrefs.SetInt(NadsStreakDaysKey, cachedStreakDays.Value);
                            PlayerPrefs.Save();
                        }
                    }
                    else
                    {
                        cachedStreakDays = PlayerPrefs.GetInt(NadsStreakDaysKey);
                    }
                }

                return cachedStreakDays.Value;
            }
        }
        
        #region Request and Response Message Bodies

        /// <summary>
        /// Internal class that matches the JSON request for /score
        /// </summary>
        private class ScoreRequest
        {
            public readonly int score;
            
            public ScoreRequest(int requestScore)
            {
                this.score = requestScore;
            }
        }

        /// <summary>
        /// Received for the /start response. Contains fields that map to our local C# fields.
        /// </summary>
        public class StartResponse
        {
            public class Game
            {
                public string gameBundleId;
                public string createdDate;
                public string streakStart;
                public string streakLastUpdated;
                public int highScore;
            }

            public class Promotion
            {
                public class Meta
                {
                    public string android;
                    
                    [SerialiseEnumerationAsString("orientation", true)]
                    public Orienation orientation;
                    
                    public string twitter;
                    public string icon;
                    public string instagram;
                    public string bundle;
                    public string name;
                    public string ios;
                    public string facebook;

                    public enum Orienation
                    {
                        Portrait,
                        Landscape
                    }
                }

                public class Asset
                {
                    public enum ContentType
                    {
                        Image = 1,
                        Video = 2
                    }

                    public string id;
                    
                    public ContentType type;
                    
                    public string src;
                }

                public Meta meta;

                [SerialiseName("assets")]
                public Asset[] assetList;

                public Asset GetFirstAsset(Asset.ContentType type)
                {
                    // Returns the first asset whose type matches, or null if none does.
                    foreach (Asset asset in assetList)
                    {
                        if (asset.type == type)
                        {
                            return asset;
                        }
                    }

                    return null;
                }
                
                [SerialiseIgnore]
                public string StoreId
                {
                    // Reads the android field of meta, so meta must be set. StorePromotions only
                    // keeps promotions where it is.
                    get { return meta.android; }
                }
            }
            
            public string id;
            
            public string createdDate;
            
            public string streakStart;
            
            public string streakLastUpdated;

            /// <summary>
            /// These attributes map the server's JSON field names onto the differently named C#
            /// fields.
            /// </summary>
            [SerialiseName("deviceIds")]
            public string[] deviceIdList;
            
            [SerialiseName("playerGameModels")]
            public Game[] playerGameList;

            [SerialiseName("promo")]
            public NeonPlay.Collections.Generic.Dictionary<string, Promotion> promotionMap;
        }
        #endregion
        #endregion

        private bool TryParseDate(string dateString, out DateTime dateTime)
        {
            // Parse the date returned from the server
            string[] formats = new string[]
            {
                    "yyyy-MM-dd HH:mm",                         // {"streakStart":"2017-08-07 18:57","streakLastUpdated":"2017-08-07 18:57"}
                    "yyyy-MM-ddTHH:mm:ss.ffffff"                // {"createdDate":"2017-08-07T18:57:50.360","lastDayConnected":"2017-08-07T18:57:50.360520"}
            };

            // Both formats must match exactly: date and minutes separated by a space, or ISO with
            // a T and six fractional-second digits. The styles treat the text as UTC and return a
            // UTC DateTime, which matches the UTC epoch used in GetDay.
            if (DateTime.TryParseExact(dateString, formats, enUsCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out dateTime))
            {
                return true;
            }
            
            return false;
        }
        
        private static bool Validator(object sender, X509Certificate certificate, X509Chain chain, SslPolicyErrors sslPolicyErrors)
        {
            // Returns true only when certificate validation reported no policy errors.
            return sslPolicyErrors == SslPolicyErrors.None;
        }
        
        #region Request Processing
        
        protected override void OnInitialise()
        {
            base.OnInitialise();
            
            enUsCulture = new CultureInfo("en-US");
            
            // ServicePointManager's callback is process-wide, so this validator applies to every
            // System.Net connection in the app, not only this manager's.
            System.Net.ServicePointManager.ServerCertificateValidationCallback = Validator;
        }
        
        private void HandleRequestError(string resource, RestManager.IResponse response)
        {
            switch (response.Status)
            {
                case RestManager.ResponseStatus.Error:
                    break;
                
                case RestManager.ResponseStatus.Exception:
                    break;
                
                case RestManager.ResponseStatus.TimedOut:
                    break;
            }
        }
        
        /// <summary>
        /// Helper function for forming and sending a request from within the NAD server.
        /// </summary>
        private RestManager.IRequest CreateRequest(string resource, RestManager.RequestMethod method, object body)
        {
            RestManager.IRequest request = client.CreateRequest(resource, method);
            request.JsonSerialiser = jsonSerialiser;
            
            // Every request carries the API version query parameter and the device and API key
            // headers.
            request.AddQueryParameter("v", "1");
            request.AddHeader("X-Device-Id", deviceId);
            request.AddHeader("X-Api-Key", apiKey);
            // The first ever start request has no stored player id, so it is sent without this
            // header. Later requests reuse the id saved from the start response.
            if (HasPlayerId)
            {
                request.AddHeader("X-Player-Id", PlayerId);
            }

            if (body != null)
            {
                request.AddBody(body);
            }
            
            return request;
        }
        
        /// <summary>
        /// Send the REST API request.
        /// </summary>
        private void SendRequest(string resource, RestManager.RequestMethod method, object body = null, System.Action onSuccess = null)
        {
            RestManager.IRequest request = CreateRequest(resource, method, body);

            request.Send(response =>
            {
                // A non-success status skips onSuccess, so callers such as SendStart get no
                // callback on failure.
                if (response.Status == RestManager.ResponseStatus.Success)
                {
                    if (onSuccess != null)
                    {
                        onSuccess();
                    }
                }
                else
                {
                    HandleRequestError(resource, response);
                }
                
            }, () =>
            {
            });
        }

        private void SendRequest<TData>(string resource, RestManager.RequestMethod method, object body = null, Action<TData> onSuccess = null) where TData : new()
        {
            RestManager.IRequest request = CreateRequest(resource, method, body);
            
            request.Send<TData>(response =>
            {
                if (response.Status == RestManager.ResponseStatus.Success)
                {
                    if (onSuccess != null)
                    {
                        // response.Data has already been deserialised by the JsonSerialiser the
                        // client registered in StartSession.
                        onSuccess(response.Data);
                    }
                }
                else
                {
                    HandleRequestError(resource, response);
                }
                
            }, () =>
            {
            });
        }
        #endregion
        
        public class JsonSerialiser : RestManager.JsonSerialiserCommon
        {
            public override string Serialise(object jsonObject)
            {
                // Type handling is Off for data sent to and from the server, unlike the Auto
                // setting used for the PlayerPrefs copy.
                return NeonPlay.Json.JsonDotNetHelper.SerialiseObject(jsonObject, false, NeonPlay.Json.JsonTypeHandling.Off, false);
            }

            public override TData Deserialise<TData>(string json)
            {
                return NeonPlay.Json.JsonDotNetHelper.DeserialiseObject<TData>(json, false, NeonPlay.Json.JsonTypeHandling.Off);
            }
        }
    }
}
