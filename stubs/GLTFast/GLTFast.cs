// Stand-in for glTFast: no glTF renderer exists here, so Load parses nothing and returns false (the game then falls back to sprites).
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using GLTFast.Loading;
using GLTFast.Logging;
using GLTFast.Materials;
using UnityEngine;

namespace GLTFast
{
    public interface IDeferAgent { }
    public enum AnimationMethod { None, Legacy, Mecanim }

    public class ImportSettings
    {
        public AnimationMethod AnimationMethod { get; set; } = AnimationMethod.Legacy;
        public bool GenerateMipMaps { get; set; }
    }

    public class GltfImport : IDisposable
    {
        readonly ICodeLogger logger;
        /// <summary>
        /// Only the logger is kept; the other three arguments are ignored here, unlike glTFast,
        /// which uses them to download, pace loading and build materials.
        /// </summary>
        public GltfImport(IDownloadProvider downloadProvider = null, IDeferAgent deferAgent = null, IMaterialGenerator materialGenerator = null, ICodeLogger logger = null)
        { this.logger = logger; }

        public bool LoadingDone { get; private set; }
        public bool LoadingError { get; private set; }
        public int SceneCount => 0;
        public int? DefaultSceneIndex => null;

        public Task<bool> Load(byte[] data, Uri uri = null, ImportSettings importSettings = null, CancellationToken cancellationToken = default)
        {
            LoadingDone = true;
            LoadingError = true;
            logger?.Error("glTF import is not available in this build");
            return Task.FromResult(false);
        }
        /// <summary>
        /// Always false with nothing created, where glTFast instantiates the loaded scene under
        /// parent.
        /// </summary>
        public Task<bool> InstantiateMainSceneAsync(Transform parent, CancellationToken cancellationToken = default) => Task.FromResult(false);
        public Task<bool> InstantiateSceneAsync(Transform parent, int sceneIndex, CancellationToken cancellationToken = default) => Task.FromResult(false);
        public void Dispose() { }
    }
}

namespace GLTFast.Loading
{
    public interface IDownloadProvider { }
}

namespace GLTFast.Materials
{
    public interface IMaterialGenerator { }
}

namespace GLTFast.Logging
{
    public interface ICodeLogger
    {
        void Error(string message);
    }

    public class LogItem
    {
        readonly string mensaje;
        public LogItem(string message) { mensaje = message; }
        public override string ToString() => mensaje;
    }

    public class CollectingLogger : ICodeLogger
    {
        readonly List<LogItem> items = new List<LogItem>();
        public int Count => items.Count;
        public IEnumerable<LogItem> Items => items;
        public void Error(string message) => items.Add(new LogItem(message));
    }
}
