/*
 * A project asset that supplies the asset version, the environment label and a per-platform asset
 * hash, each read from a text asset, plus the root folder used for non-local bundles.
 */
using System.Linq;
using System.Collections.Generic;
using UnityEngine;

namespace AddressableUtils.Preset {
    [CreateAssetMenu(fileName = "BuildInfo.asset", menuName = "Addressables/BuildInfo")]
    public class BuildInfo: ScriptableObject {
        [SerializeField] private TextAsset assetVersionText;
        [SerializeField] private TextAsset environmentText;
        [SerializeField] private List<AssetHashInfo> assetHashInfos;

        public string AssetVerson => assetVersionText?.text;
        public string Environment => environmentText?.text;
        public string AssetHash => GetTargetPlatformAssetHashInfo()?.AssetHash;
        /// <summary>
        /// Non-local bundle ids resolve under this folder in persistent data storage, not under a
        /// web URL.
        /// </summary>
        public string RemoteUrl => Application.persistentDataPath + "/Assets";

        [System.Serializable]
        private class AssetHashInfo {
            [SerializeField] private RuntimePlatform platform;
            [SerializeField] private TextAsset assetHashText;
            public RuntimePlatform Platform => platform;
            public string AssetHash => assetHashText?.text;
        }

        private AssetHashInfo GetTargetPlatformAssetHashInfo() {
            // The first entry whose platform matches the running platform wins; if none matches,
            // AssetHash is null.
            return assetHashInfos.FirstOrDefault(h => h.Platform == Application.platform);
        }
    }
}
