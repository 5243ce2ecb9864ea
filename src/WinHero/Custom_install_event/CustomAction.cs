/*
 * Removes the game's files and data folders when the installer uninstalls it, by writing a batch
 * script of del and rmdir commands and starting it elevated and hidden. Each target is added only
 * if it exists, so the script lists just what is present, and the uninstall goes on whether or not
 * the script runs.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Configuration.Install;
using System.Diagnostics;
using System.IO;
using System.Windows.Forms;
using System.Reflection;

namespace InstallerCustomAction
{
    [RunInstaller(true)]
    public class CustomAction : Installer
    {
        /// <summary>
        /// Names taken relative to the directory of the running assembly; each entry is checked as
        /// a file first, then as a directory.
        /// </summary>
        private string[] deleteFilesOrDir = new string[] {
            "WinHero_Data",             //実行ファイル関連！削除とアンインストールは必須
            "WinHero.exe",
            "baselib.dll",
            "GameAssembly.dll",
            "latest.json",
            "UnityCrashHandler64.exe",
            "UnityPlayer.dll",
            "CLRPlugin.dll"
        };
        private readonly string companyName = "Eltevio Ltd.";
        private readonly string productName = "winhero";
        //アンインストーラはMSIの場合は管理者権限が必要。実行が遅くする処理なので、記述を最小限に。
        public override void Uninstall(System.Collections.IDictionary stateSaver)
        {
            // This runs outside the try, so an exception from the base uninstall propagates and no
            // deletion script is built.
            base.Uninstall(stateSaver);
            try
            {
                //ランチャーパス
                string appPath = System.IO.Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location);//実行ファイルのパスを取得する
                string tempPath = System.IO.Path.GetTempFileName();                                                         //テンポラリパスを取得する
                string batPath = tempPath + ".bat";
                string FileData = "";
                //ゲームデータ(AssetsData,LocalSaveData)フォルダを削除対象
                if (System.IO.Directory.Exists(GetAssetsDataPath())) {
                    // `@` hides the command echo; `/s /q` removes the whole tree without
                    // prompting.
                    FileData += "@rmdir /s /q \"" + GetAssetsDataPath() + "\"\r\n";
                }
                if (System.IO.Directory.Exists(GetLocalSaveDataPath())) {
                    FileData += "@rmdir /s /q \"" + GetLocalSaveDataPath() + "\"\r\n";
                }
                foreach (var deletePath in deleteFilesOrDir) {
                    string fullPath = appPath + Path.DirectorySeparatorChar + deletePath;
                    if (System.IO.File.Exists(fullPath)) {
                        FileData += "@del \"" + fullPath + "\"" + "\r\n";
                    }
                    else if (System.IO.Directory.Exists(fullPath)) {
                        FileData += "@rmdir /s /q \"" + fullPath + "\"" + "\r\n";
                    }
                }
                //最後に自分自身も削除
                if (!string.IsNullOrEmpty(FileData)) {
                    // GetTempFileName already created an empty file at tempPath, so the script
                    // also deletes that file.
                    FileData += "@del \"" + tempPath + "\"" + "\r\n";
                    System.IO.File.WriteAllText(batPath, FileData);
                    var processStartInfo = new System.Diagnostics.ProcessStartInfo()
                    {
                        UseShellExecute = true,
                        Verb = "runas",
                        FileName = batPath,
                        WindowStyle = System.Diagnostics.ProcessWindowStyle.Hidden,
                    };
                    // Not waited on: deletion happens after this method returns, and runas brings
                    // up the elevation prompt.
                    System.Diagnostics.Process.Start(processStartInfo);
                }
            }
            catch (Exception e)
            {
                // The error is only shown, not rethrown, so a failure here doesn't abort the
                // uninstall.
                System.Windows.Forms.MessageBox.Show(e.Message);
            }
        }
        /// <summary>
        /// The company name is uppercased and its dots turned into underscores, for example "Ab."
        /// becomes "AB_".
        /// </summary>
        string GetAssetsDataPath() { return GetLocalLowFolderPath() + Path.DirectorySeparatorChar + "Unity" + Path.DirectorySeparatorChar + companyName.ToUpper().Replace(".", "_") + "_" + productName + Path.DirectorySeparatorChar; }
        string GetLocalSaveDataPath() { return GetLocalLowFolderPath() + Path.DirectorySeparatorChar + companyName.ToUpper().Replace(".", "_") + Path.DirectorySeparatorChar + productName + Path.DirectorySeparatorChar; }
        /// <summary>
        /// Appending "Low" turns the Local path, such as AppData\Local, into AppData\LocalLow.
        /// </summary>
        string GetLocalLowFolderPath() { return System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData) + "Low"; }
    }
}
