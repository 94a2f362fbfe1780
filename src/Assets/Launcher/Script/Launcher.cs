/*
 * Checks a version string fetched from versionUrl against the Player component on Target and, when
 * they differ, shows New_Version and turns on the progress text and spinner. StartDownload then
 * fetches a batch file and two zip archives into a temporary cache folder and extracts them. It
 * starts the batch file, asks the application to quit, and after a wait copies the temporary files
 * into the data folder. CheckVersion reads _player, so Start must have run before AfterStart.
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

public class Launcher : MonoBehaviour
{
    [Header("EXTRA")]
    private Player _player;
    public GameObject Target;

    [Header("Launcher")]
    public string versionUrl = "URL_DEL_FILE_VERSIONE";
    public string downloadUrl = "URL_DEL_FILE_PROGRAMMA";
    private string latestVersion;
    public Slider progressBar;
    public Text Kb;
    public GameObject New_Version;
    public Transform Loading;
    private bool Start_Loading;

    [Header("Extra Link")]
    public string Web_Site;
    public string News_1, News_2;
    public string Social_1, Social_2, Social_3;

    private void Start()
    {
        // The false argument keeps the 1920x1080 window out of fullscreen.
        Screen.SetResolution(1920, 1080, false);
        // Target must carry a Player component, because CheckVersion and DownloadAndUpdate read
        // and write its Version_Launcher through this reference.
        _player = Target.GetComponent<Player>();
    }

    public void AfterStart()
    {
        StartCoroutine(CheckVersion());
    }

    private void Update()
    {
        if (Start_Loading == true)
        {
            // The label shows the raw slider value, and DownloadAndUpdate assigns
            // downloadProgress, a 0-to-1 fraction, so halfway through the download the label reads
            // 0.5 %.
            Kb.text = progressBar.value.ToString() + " %";
        }
        else Kb.text = "Current Version";

        if (Start_Loading == true)
        {
            // Turns the spinner one degree clockwise per frame, so its speed follows the frame
            // rate.
            Loading.transform.rotation *= Quaternion.Euler(0, 0, -1);
        }
    }

    private IEnumerator CheckVersion()
    {
        UnityWebRequest versionRequest = UnityWebRequest.Get(versionUrl);
        yield return versionRequest.SendWebRequest();

        // Trim removes trailing newlines or spaces from the served text so the exact string
        // comparison below can match.
        latestVersion = versionRequest.downloadHandler.text.Trim();

        // Comparazione delle versioni
        if (latestVersion != _player.Version_Launcher)
        {
            // Any difference counts as an update, including a server version that is older,
            // because the versions are not ordered.
            New_Version.SetActive(true);
            Start_Loading = true;
        }
        else
        {
            Start_Loading = false;
        }
    }

    public void StartDownload()
    {
        StartCoroutine(DownloadAndUpdate());
    }

    private IEnumerator DownloadAndUpdate()
    {
        string tempPath = Path.Combine(Application.temporaryCachePath, "tempDownload");
        // Every download lands in this folder, and CreateDirectory does nothing if the folder
        // already exists.
        Directory.CreateDirectory(tempPath);

        UnityWebRequest downloadRequest = UnityWebRequest.Get(downloadUrl);
        string tempFilePath = Path.Combine(tempPath, "RMLauncher.bat");
        downloadRequest.downloadHandler = new DownloadHandlerFile(tempFilePath);
        // The request is not yielded here, so the loop below can poll isDone each frame and feed
        // downloadProgress to the slider.
        downloadRequest.SendWebRequest();

        while (!downloadRequest.isDone)
        {
            // Aggiorna il valore della barra di caricamento durante il download
            progressBar.value = downloadRequest.downloadProgress;

            yield return null;
        }

        // Scarica gli archivi dalla stessa cartella di RMLauncher.bat
        foreach (string archive in new[] { "UnityDll.zip", "sharedassets0.assets.resS.zip" })
        {
            UnityWebRequest archiveRequest = UnityWebRequest.Get(new Uri(new Uri(downloadUrl), archive).AbsoluteUri);
            archiveRequest.downloadHandler = new DownloadHandlerFile(Path.Combine(tempPath, archive));
            yield return archiveRequest.SendWebRequest();
        }

        progressBar.value = 1.0f;

        // The new version is only held in memory, since nothing here calls SavePlayer.
        _player.Version_Launcher = latestVersion;
        string programDataFolder = tempPath +"/RizzMakerProgram_Data";

        // Estrai la cartella da UnityDLL.zip
        string sourceFilePath = Path.Combine(tempPath, "UnityDll.zip");
        // ExtractToDirectory throws if a file it would write already exists, so leftovers in
        // tempPath stop the update.
        ZipFile.ExtractToDirectory(sourceFilePath, tempPath);

        string sharedAssetsFilePath = Path.Combine(tempPath, "sharedassets0.assets.resS.zip");
        ZipFile.ExtractToDirectory(sharedAssetsFilePath, programDataFolder);

        // Avvia il nuovo file RMLauncher.bat
        Process.Start(tempFilePath);

        // Esci dal processo attuale (il vecchio RMLauncher.bat)
        Application.Quit();

        // Waits five seconds after the quit request before the data folder is touched.
        yield return new WaitForSeconds(5.0f);

        string extractedFolderPath = Application.dataPath;

        // Cancella il contenuto della cartella di destinazione
        Directory.Delete(extractedFolderPath, true);
        // The recursive delete above removed the whole data folder, so it is recreated empty
        // before the copy.
        Directory.CreateDirectory(extractedFolderPath);


        // Sostituisci file esistenti o aggiungi nuovi file
        foreach (string file in Directory.GetFiles(tempPath))
        {
            // GetFiles does not recurse, so only the top-level files of tempPath are copied and
            // extracted subfolders stay behind.
            string destFileName = Path.Combine(extractedFolderPath, Path.GetFileName(file));
            File.Copy(file, destFileName, true);
        }

        // Avvia il nuovo RMLauncher.bat
        Process.Start(Path.Combine(extractedFolderPath, "RMLauncher.bat"));

        // Cancella la cartella temporanea
        Directory.Delete(tempPath, true);
    }

    /// <summary>
    /// Each link method passes its inspector-set string unchanged to Application.OpenURL, and the
    /// last three use Social_1, Social_2 and Social_3 in that order.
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
