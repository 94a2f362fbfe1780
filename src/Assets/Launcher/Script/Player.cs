/*
 * Holds the launcher version and a new-launcher flag, loads them from rzz/player.rzz under the
 * data folder or creates that file when it is absent, then calls AfterStart on the RMLauncher
 * attached to Target.
 */
using System.IO;
using UnityEngine;

public class Player : MonoBehaviour
{
    private RMLauncher _launcher;
    public GameObject Target;
    public string Version_Launcher;
    public bool New_Launcher;

    private void Start()
    {
        _launcher = Target.GetComponent<RMLauncher>();

        if (File.Exists(Application.dataPath + "/rzz/player.rzz") == false)
        {
            Directory.CreateDirectory(Application.dataPath + "/rzz");
            SavePlayer();
        }
        else LoadPlayer();
        _launcher.AfterStart();
    }

    public void SavePlayer()
    {
        SaveSystem.SavePlayer(this);
    }

    public void LoadPlayer()
    {
        PlayerData data = SaveSystem.LoadPlayer();
        // A failed or missing read keeps the inspector values.
        if (data == null) return;

        Version_Launcher = data.Version_Launcher;
        New_Launcher = data.New_Launcher;
    }
}
