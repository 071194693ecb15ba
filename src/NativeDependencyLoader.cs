using System;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;

namespace FwUpdateTool
{
    /// <summary>
    /// ネイティブDLL (TDeviceService.dll / TUpdater.dll) の実行時解決を行うクラス。
    /// 埋め込みリソースからキャッシュディレクトリへ書き出し、DLL探索パスに登録する。
    /// </summary>
    internal static class NativeDependencyLoader
    {
        /// <summary>
        /// ネイティブDLLを配置したディレクトリを、システムの探索パスに追加する
        /// </summary>
        /// <param name="lpPathName">追加するディレクトリパス</param>
        /// <returns>成功時は true</returns>
        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern bool SetDllDirectory(string lpPathName);

        private static bool _initialized = false;

        /// <summary>
        /// ネイティブDLL用のキャッシュディレクトリを用意し、
        /// SetDllDirectoryで探索パスに登録する。
        /// 冪等: _initialized が true なら何もしない。
        /// </summary>
        public static void Initialize()
        {
            // Not thread-safe: two concurrent first calls can both pass this check and extract the
            // DLLs twice.
            if (_initialized)
            {
                return;
            }

            // %LOCALAPPDATA%\FwUpdateTool\native\ をメインキャッシュに指定する
            string localAppData = System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData);
            string nativeCacheDir = Path.Combine(localAppData, "FwUpdateTool", "native");
            // Succeeds when the directory already exists, so repeated starts reuse the same cache
            // folder.
            Directory.CreateDirectory(nativeCacheDir);

            // 埋め込みリソースをキャッシュフォルダに出力
            ExtractResourceToFile("NativePlusService.TDeviceService.dll", Path.Combine(nativeCacheDir, "TDeviceService.dll"));
            // Both DLLs must be written before SetDllDirectory so that the first P/Invoke into
            // them resolves from this folder.
            ExtractResourceToFile("NativePlusService.TUpdater.dll", Path.Combine(nativeCacheDir, "TUpdater.dll"));

            // SetDllDirectory でキャッシュディレクトリ (native/) を優先的に探索対象に追加
            if (!SetDllDirectory(nativeCacheDir))
            {
                // A false return leaves the DLLs unreachable by name, so startup stops here rather
                // than failing later at the first native call.
                throw new System.InvalidOperationException("Failed to configure native DLL directory.");
            }

            // Set only once extraction and SetDllDirectory have succeeded, so a failed call is
            // tried again by the next one.
            _initialized = true;
        }

        /// <summary>
        /// 埋め込みリソースから指定したネイティブDLLを抽出してファイルパスに書き出す
        /// </summary>
        /// <param name="resourceName">参照DLL名（例: "NativePlusService.TDeviceService.dll"）</param>
        /// <param name="destinationPath">書き出し先フルパス</param>
        /// <exception cref="System.InvalidOperationException">
        /// リソースが見つからない場合
        /// </exception>
        private static void ExtractResourceToFile(string resourceName, string destinationPath)
        {
            using (var resourceStream = Assembly.GetExecutingAssembly().GetManifestResourceStream(resourceName))
            {
                if (resourceStream == null)
                {
                    throw new System.InvalidOperationException("Embedded native resource was not found: " + resourceName);
                }

                // FileMode.Create overwrites the cached copy on every start, keeping it in step
                // with the embedded resource. This throws if a loaded copy holds the file open.
                using (var destinationStream = new FileStream(destinationPath, FileMode.Create, FileAccess.Write, FileShare.Read))
                {
                    resourceStream.CopyTo(destinationStream);
                }
            }
        }
    }
}
