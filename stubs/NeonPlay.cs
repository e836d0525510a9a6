// Stand-in for the maker's NeonPlay framework (core, collections, data, localisation, assets): called members only.
using System;
using System.Collections.Generic;

namespace NeonPlay
{
    /// <summary>A manager, registered with an initialiser.</summary>
    public abstract class Manager
    {
        /// <summary>The initialiser that registered this manager.</summary>
        public Initialiser Initialiser { get; private set; }

        /// <summary>Called when the manager is registered: acquire the managers it needs here.</summary>
        protected virtual void OnRegister()
        {
        }

        /// <summary>Called once every manager is registered.</summary>
        protected virtual void OnInitialise()
        {
        }

        internal void Register(Initialiser initialiser)
        {
            Initialiser = initialiser;
            OnRegister();
        }

        internal void Initialise()
        {
            OnInitialise();
        }
    }

    /// <summary>Registers the game's managers and initialises them.</summary>
    public abstract class Initialiser
    {
        private readonly List<Manager> managerList = new List<Manager>();

        /// <summary>The one manager of its type: the first call creates and registers it.</summary>
        public TManager AcquireManager<TManager>() where TManager : Manager, new()
        {
            foreach (Manager manager in managerList)
            {
                if (manager is TManager)
                {
                    return (TManager)manager;
                }
            }

            TManager newManager = new TManager();
            managerList.Add(newManager);
            newManager.Register(this);
            return newManager;
        }

        /// <summary>The start that the host calls: registers the managers, then initialises each of them.</summary>
        public void Start()
        {
            OnRegisterManagers();

            foreach (Manager manager in managerList.ToArray())
            {
                manager.Initialise();
            }
        }

        /// <summary>Acquires the game's managers.</summary>
        protected abstract void OnRegisterManagers();
    }

    /// <summary>The application's details.</summary>
    public static class ApplicationHelper
    {
        /// <summary>The game's bundle id.</summary>
        public static string BundleIdentifier
        {
            get { return UnityEngine.Application.identifier; }
        }
    }

    /// <summary>An operation that is completed, failed or ended by an exception.</summary>
    public class DefaultAsynchronousOperation
    {
        private readonly Action completeAction;

        /// <summary>Raised when the operation fails, with the error.</summary>
        public event Action<string> failedAction;

        /// <summary>Raised when the operation ends by an exception.</summary>
        public event Action<Exception> exceptionAction;

        /// <summary>Creates the operation, calling onComplete when it completes.</summary>
        public DefaultAsynchronousOperation(Action onComplete)
        {
            completeAction = onComplete;
        }

        /// <summary>Completes the operation.</summary>
        public void Complete()
        {
            completeAction();
        }

        /// <summary>Fails the operation.</summary>
        public void Fail(string error)
        {
            if (failedAction != null)
            {
                failedAction(error);
            }
        }

        /// <summary>Ends the operation by an exception.</summary>
        public void Throw(Exception exception)
        {
            if (exceptionAction != null)
            {
                exceptionAction(exception);
            }
        }
    }

    /// <summary>An operation that completes with a result.</summary>
    public class DefaultAsynchronousOperation<T> : DefaultAsynchronousOperation
    {
        private readonly Action<T> resultAction;

        /// <summary>Creates the operation, calling onComplete with its result.</summary>
        public DefaultAsynchronousOperation(Action<T> onComplete) : base(null)
        {
            resultAction = onComplete;
        }

        /// <summary>Completes the operation with its result.</summary>
        public void Complete(T result)
        {
            resultAction(result);
        }
    }

    /// <summary>The JSON name of a field.</summary>
    public class SerialiseNameAttribute : Attribute
    {
        /// <summary>The JSON name.</summary>
        public readonly string Name;

        /// <summary>Names the field in JSON.</summary>
        public SerialiseNameAttribute(string name)
        {
            Name = name;
        }
    }

    /// <summary>A member left out of JSON.</summary>
    public sealed class SerialiseIgnoreAttribute : Attribute
    {
    }

    /// <summary>An enumeration field written as its value's name.</summary>
    public sealed class SerialiseEnumerationAsStringAttribute : SerialiseNameAttribute
    {
        /// <summary>True to write the name starting in lower case.</summary>
        public readonly bool CamelCase;

        /// <summary>Names the field in JSON and writes its value as a name.</summary>
        public SerialiseEnumerationAsStringAttribute(string name, bool camelCase) : base(name)
        {
            CamelCase = camelCase;
        }
    }
}

namespace NeonPlay.Collections.Generic
{
    /// <summary>The framework's dictionary.</summary>
    public class Dictionary<TKey, TValue> : System.Collections.Generic.Dictionary<TKey, TValue>
    {
    }

    /// <summary>The framework's set.</summary>
    public class HashSet<T> : System.Collections.Generic.HashSet<T>
    {
    }
}

namespace NeonPlay.DataManagement
{
    /// <summary>Base of the game's data manager.</summary>
    public abstract class BaseDataManager : Manager
    {
    }
}

namespace NeonPlay.Localisation
{
    /// <summary>Gives the language and the text of a localisation key.</summary>
    public interface ILocalisationConverter
    {
        /// <summary>The language code.</summary>
        string LanguageCode { get; }

        /// <summary>The text of the key.</summary>
        string ConvertLocalisationText(string key);
    }
}

namespace NeonPlay.AssetManagement
{
    /// <summary>Loads assets from the resources.</summary>
    public sealed class AssetManager : Manager
    {
        /// <summary>Loads the asset at path and completes the operation with it; the stand-in loads at once, without progress.</summary>
        public void LoadAsset<T>(string path, DefaultAsynchronousOperation<T> operation, Action<float> onProgress, Action onCancelled, bool synchronous) where T : UnityEngine.Object
        {
            T asset = UnityEngine.Resources.Load<T>(path);
            if (asset == null)
            {
                operation.Fail("No asset at " + path);
            }
            else
            {
                operation.Complete(asset);
            }
        }
    }
}
