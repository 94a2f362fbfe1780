/*
 * Drives the update flow that starts when Player, after loading saved settings, calls AfterStart.
 * AfterStart clears leftover folders, runs DownloadVersion if New_Launcher is set, and always
 * fetches a zip holding the latest version text. ReadTextFile compares that text with
 * Player.Version_Launcher and either shows New_Versione_Mex or enables Button_Games.
 * DownloadNewVersion fetches a new build into a temp folder, saves New_Launcher as true, starts
 * its batch file elevated and quits. A later start that loads the true flag runs DownloadVersion,
 * which fetches into the RMLauncher folder, saves the flag as false and hands over the same way.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.UI;

public class RMLauncher : MonoBehaviour
{
    [Header("Extra")]
    public GameObject Target;
    private Player _player;
    public GameObject Button_Games;
    public Transform Loading;
    private bool Start_Loading;

    [Header("Launcher")]
    public string Download_Launch_Version;
    public Text Launcher_Version;
    private string latestVersion;

    public string Download_new_Launcher;
    public Slider Patcher;
    private UnityWebRequest New_Download;
    public Text Kb;
    public GameObject New_Versione_Mex;

    [Header("Extra Link")]
    public string Web_Site;
    public string News_1, News_2;
    public string Social_1, Social_2, Social_3;

    private void Start()
    {
        Kb.text = "Current Version";
        Screen.SetResolution(1920, 1080, false);
        _player = Target.GetComponent<Player>();
    }

    public void AfterStart()
    {
        // The component is fetched again here because Player.Start can call this method before
        // this component's own Start has run.
        _player = Target.GetComponent<Player>();
        Launcher_Version.text = _player.Version_Launcher;
        if (_player.New_Launcher == true)
        {
            // The earlier patch folder is removed first so the extraction in DownloadVersion does
            // not meet files that already exist.
            if (Directory.Exists(Application.dataPath + "/RMLauncher/RizzMaker-Test"))
            {
                Directory.Delete(Application.dataPath + "/RMLauncher/RizzMaker-Test", true);
            }
            StartCoroutine(DownloadVersion());
        }
        else
        {
            // Clears what an earlier DownloadNewLauncherVersion left in temp, and the zip deletes
            // only run when the extracted folder also exists.
            if (Directory.Exists(Application.dataPath + "/temp/RizzMaker-Test"))
            {
                File.Delete(Application.dataPath + "/temp/RizzMaker-Test.zip");
                Directory.Delete(Application.dataPath + "/temp/RizzMaker-Test", true);

                if (File.Exists(Application.dataPath + "/RMLauncher/RizzMaker-Test/RizzMaker-Test.zip"))
                {
                    File.Delete(Application.dataPath + "/RMLauncher/RizzMaker-Test/RizzMaker-Test.zip");
                }
            }
        }
        // This runs on both branches, so the version check proceeds while DownloadVersion is
        // counting.
        StartCoroutine(DownloadLauncherVersion());
    }

    private void Update()
    {
        if (Start_Loading == true)
        {
            Loading.transform.rotation *= Quaternion.Euler(0, 0, -1);
        }
    }

    private IEnumerator DownloadLauncherVersion()
    {
        UnityWebRequest versionRequest = new UnityWebRequest(Download_Launch_Version, "GET");
        // The archive is written into the data folder and extracted in place, so it must contain
        // the LauncherVersion.txt path that is read below.
        versionRequest.downloadHandler = new DownloadHandlerFile(Application.dataPath + "/LauncherVersion.zip");
        yield return versionRequest.SendWebRequest();

        // If the request fails, nothing more happens here: there is no comparison and Button_Games
        // is not enabled.
        if (versionRequest.result == UnityWebRequest.Result.Success)
        {
            ZipFile.ExtractToDirectory(Application.dataPath + "/LauncherVersion.zip", Application.dataPath);
            string path = Application.dataPath + "/RizzMaker-main/LauncherVersion.txt";
            ReadTextFile(path);
        }
    }

    private void ReadTextFile(string _path)
    {
        StreamReader reader = new StreamReader(_path);
        // Each line overwrites latestVersion, so the last line is the version used, and an empty
        // file leaves the previous value.
        while (!reader.EndOfStream)
        {
            latestVersion = reader.ReadLine();
        }
        reader.Close();

        // Any mismatch shows the new-version message, while a match writes the identical string
        // back and enables Button_Games.
        if (_player.Version_Launcher != latestVersion)
        {
            New_Versione_Mex.SetActive(true);
        }
        else
        {
            _player.Version_Launcher = latestVersion;
            Launcher_Version.text = _player.Version_Launcher;
            Button_Games.SetActive(true);
        }
        // Runs after either branch, so the extracted text file and the zip are removed after a 0.1
        // second delay.
        StartCoroutine(DeleteCheckVersion());
    }

    private IEnumerator DeleteCheckVersion()
    {
        yield return new WaitForSeconds(0.1f);
        File.Delete(Application.dataPath + "/RizzMaker-main/LauncherVersion.txt");
        File.Delete(Application.dataPath + "/LauncherVersion.zip");
    }

    public void DownloadNewVersion()
    {
        StartCoroutine(DownloadNewLauncherVersion());
    }

    private IEnumerator DownloadNewLauncherVersion()
    {
        Loading.gameObject.SetActive(true);
        Start_Loading = true;

        if (!File.Exists(Application.dataPath + "/temp"))
        {
            Directory.CreateDirectory(Application.dataPath + "/temp");
        }

        UnityWebRequest downloadRequest = new UnityWebRequest(Download_new_Launcher, "GET");
        downloadRequest.downloadHandler = new DownloadHandlerFile(Application.dataPath + "/temp/RizzMaker-Test.zip");
        New_Download = downloadRequest;
        yield return downloadRequest.SendWebRequest();

        if (New_Download.result == UnityWebRequest.Result.Success)
        {
            // The three extractions are nested: the download goes into temp, then UnityDll.zip
            // goes into the extracted folder, then the shared-assets zip goes into
            // RMLauncher_Data. Each extraction throws on existing files, which is why AfterStart
            // removes earlier leftovers.
            ZipFile.ExtractToDirectory(Application.dataPath + "/temp/RizzMaker-Test.zip", Application.dataPath + "/temp");
            ZipFile.ExtractToDirectory(Application.dataPath + "/temp/RizzMaker-Test/UnityDll.zip", Application.dataPath + "/temp/RizzMaker-Test");
            ZipFile.ExtractToDirectory(Application.dataPath + "/temp/RizzMaker-Test/RMLauncher_Data/sharedassets0.assets.resS.zip", Application.dataPath + "/temp/RizzMaker-Test/RMLauncher_Data");

            // These are saved before the new process starts so the flag is on disk by then, and
            // latestVersion holds whatever ReadTextFile last read.
            _player.New_Launcher = true;
            _player.Version_Launcher = latestVersion;
            _player.SavePlayer();

            ProcessStartInfo startInfo = new ProcessStartInfo();
            startInfo.UseShellExecute = true;
            startInfo.FileName = Application.dataPath + "/temp/RizzMaker-Test/RMLauncher.bat";
            // With shell execution on, the runas verb asks Windows to start the batch file with
            // elevated rights.
            startInfo.Verb = "runas";
            Process.Start(startInfo);

            yield return new WaitForSeconds(0.1f);
            Application.Quit();
        }
    }

    private IEnumerator DownloadVersion()
    {
        Patcher.maxValue = 100f;
        // When Patcher.value starts at 0, the first pass (i = 0) matches and downloads at once.
        // After a failed download, each later pass finds the value one behind i, adds one and
        // waits a second, so the loop ends after 99 seconds without another download. Any starting
        // value above 0 never matches i.
        for (int i = 0; i < Patcher.maxValue; i++)
        {
            if (Patcher.value != i)
            {
                Patcher.value++;
                yield return new WaitForSeconds(1.0f);
            }
            else
            {
                if (!File.Exists(Application.dataPath + "/RMLauncher"))
                {
                    Directory.CreateDirectory(Application.dataPath + "/RMLauncher");
                }

                UnityWebRequest downloadRequest = new UnityWebRequest(Download_new_Launcher, "GET");
                downloadRequest.downloadHandler = new DownloadHandlerFile(Application.dataPath + "/RMLauncher/RizzMaker-Test.zip");
                New_Download = downloadRequest;
                yield return downloadRequest.SendWebRequest();

                if (New_Download.result == UnityWebRequest.Result.Success)
                {
                    // Same three-step extraction as DownloadNewLauncherVersion, but under the
                    // RMLauncher folder and into its program _Data folder.
                    ZipFile.ExtractToDirectory(Application.dataPath + "/RMLauncher/RizzMaker-Test.zip", Application.dataPath + "/RMLauncher");
                    ZipFile.ExtractToDirectory(Application.dataPath + "/RMLauncher/RizzMaker-Test/UnityDll.zip", Application.dataPath + "/RMLauncher/RizzMaker-Test");
                    ZipFile.ExtractToDirectory(Application.dataPath + "/RMLauncher/RizzMaker-Test/RizzMakerProgram_Data/sharedassets0.assets.resS.zip", Application.dataPath + "/RMLauncher/RizzMaker-Test/RizzMakerProgram_Data");

                    Kb.text = "Current Version";
                    // With the flag cleared and saved, the next start that loads this file takes
                    // the cleanup branch in AfterStart instead of patching again.
                    _player.New_Launcher = false;
                    _player.SavePlayer();

                    ProcessStartInfo startInfo = new ProcessStartInfo();
                    startInfo.UseShellExecute = true;
                    startInfo.FileName = Application.dataPath + "/RMLauncher/RizzMaker-Test/RMLauncher.bat";
                    startInfo.Verb = "runas";
                    Process.Start(startInfo);

                    yield return new WaitForSeconds(0.1f);
                    Application.Quit();
                }
            }
        }
    }

    /// <summary>
    /// Each link method opens its inspector-set string with Application.OpenURL.
    /// </summary>
    public void WebSite()
    {
        Application.OpenURL(Web_Site);
    }

    public void News1()
    {
        Application.OpenURL(News_1);
    }

    public void News2()
    {
        Application.OpenURL(News_2);
    }

    public void Facebook()
    {
        Application.OpenURL(Social_1);
    }

    public void Discord()
    {
        Application.OpenURL(Social_2);
    }

    public void Youtube()
    {
        Application.OpenURL(Social_3);
    }
}
