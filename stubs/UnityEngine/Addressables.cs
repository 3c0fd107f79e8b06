// Stand-in for Unity's Addressables and scene manager: a catalog of keys to assets that the
// game fills, loads that go through AddressablesImpl.EvaluateKey, and one active scene.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.AddressableAssets.ResourceLocators;
using UnityEngine.ResourceManagement.AsyncOperations;

namespace UnityEngine.AddressableAssets
{
    public static class Addressables
    {
        internal static readonly AddressablesImpl impl = new AddressablesImpl();

        public static IEnumerable<IResourceLocator> ResourceLocators => impl.locators;

        public static void AddResourceLocator(IResourceLocator locator) => impl.locators.Add(locator);

        public static AsyncOperationHandle<T> LoadAssetAsync<T>(object key) => impl.Load<T>(key);

        public static void Release<T>(AsyncOperationHandle<T> handle) => handle.Release();
    }

    internal class AddressablesImpl
    {
        internal readonly List<IResourceLocator> locators = new List<IResourceLocator>();

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        internal object EvaluateKey(object obj) => obj is IKeyEvaluator k ? k.RuntimeKey : obj;

        internal AsyncOperationHandle<T> Load<T>(object key)
        {
            var evaluated = EvaluateKey(key);
            foreach (var l in locators)
                if (l.Locate(evaluated, typeof(T), out var found)) return new AsyncOperationHandle<T>((T)found);
            return new AsyncOperationHandle<T>(new InvalidKeyException("No asset at key " + evaluated));
        }
    }

    public interface IKeyEvaluator
    {
        object RuntimeKey { get; }
        bool RuntimeKeyIsValid();
    }

    public class AssetReference : IKeyEvaluator
    {
        private readonly string guid;
        public AssetReference(string guid) => this.guid = guid;
        public virtual object RuntimeKey => guid;
        /// <summary>
        /// This stub accepts any non-empty string, while Addressables' AssetReference also requires
        /// the key to parse as a GUID.
        /// </summary>
        public bool RuntimeKeyIsValid() => !string.IsNullOrEmpty(guid);
    }

    public class InvalidKeyException : Exception
    {
        public InvalidKeyException(string message) : base(message) { }
    }
}

namespace UnityEngine.AddressableAssets.ResourceLocators
{
    public interface IResourceLocator
    {
        IEnumerable<object> Keys { get; }
        /// <summary>
        /// This stub's Locate hands back the asset itself. In Addressables, Locate gives a list of
        /// resource locations, and the asset is then loaded from those.
        /// </summary>
        bool Locate(object key, Type type, out object asset);
    }

    // A catalog of keys and their assets.
    public class ResourceLocationMap : IResourceLocator
    {
        private readonly Dictionary<object, object> assets = new Dictionary<object, object>();
        public void Add(object key, object asset) => assets[key] = asset;
        public IEnumerable<object> Keys => assets.Keys;
        public bool Locate(object key, Type type, out object asset) =>
            assets.TryGetValue(key, out asset) && (asset == null || type.IsInstanceOfType(asset));
    }
}

namespace UnityEngine.ResourceManagement.AsyncOperations
{
    public struct AsyncOperationHandle<TObject>
    {
        private readonly TObject result;
        private readonly Exception error;
        private readonly bool[] released;

        internal AsyncOperationHandle(TObject result) { this.result = result; error = null; released = new bool[1]; }
        internal AsyncOperationHandle(Exception error) { result = default; this.error = error; released = new bool[1]; }

        public TObject Result => result;
        public Exception OperationException => error;
        public bool IsValid() => released != null && !released[0];
        public TObject WaitForCompletion() => result;

        // Loads finish at once here, so a handler runs as it is added.
        public event Action<AsyncOperationHandle<TObject>> Completed { add { value(this); } remove { } }

        // The last release unloads the asset, destroying it.
        internal void Release()
        {
            if (!IsValid()) throw new Exception("Attempting to use an invalid operation handle");
            released[0] = true;
            if (result is Object o) Object.Destroy(o);
        }
    }
}

namespace UnityEngine.SceneManagement
{
    public struct Scene
    {
        public string name { get; internal set; }
        public int handle { get; internal set; }
    }

    public static class SceneManager
    {
        private static Scene active = new Scene { name = "title", handle = 1 };

        public static Scene GetActiveScene() => active;

        // Stand-in only: the host's stage change.
        public static void LoadScene(string name) => active = new Scene { name = name, handle = active.handle + 1 };
    }
}
