/*
 * Saves the Player's launcher version and new-launcher flag to rzz/player.rzz under the data
 * folder as a length-prefixed string followed by one boolean byte. SavePlayer writes through
 * PlayerData's Player constructor and LoadPlayer reads back through PlayerData.Read, so both must
 * keep the same field order.
 */
using System;
using System.IO;
using UnityEngine;

[System.Serializable]
public class PlayerData
{
    public string Version_Launcher;
    public bool New_Launcher;

    public PlayerData(Player player)
    {
        Version_Launcher = player.Version_Launcher;
        New_Launcher = player.New_Launcher;
    }

    private PlayerData()
    {
    }

    public static PlayerData Read(BinaryReader reader)
    {
        PlayerData data = new PlayerData();
        data.Version_Launcher = reader.ReadString();
        data.New_Launcher = reader.ReadBoolean();
        return data;
    }
}

public class SaveSystem
{
    public static void SavePlayer(Player player)
    {
        string path = Application.dataPath + "/rzz/player.rzz";
        // FileMode.Create truncates an existing file, and the rzz folder must already exist.
        FileStream stream = new FileStream(path, FileMode.Create);

        PlayerData data = new PlayerData(player);

        BinaryWriter writer = new BinaryWriter(stream);
        // A null version is written as an empty string, so it loads back as empty and not as null.
        writer.Write(data.Version_Launcher ?? string.Empty);
        writer.Write(data.New_Launcher);
        writer.Flush();
        stream.Close();
    }
    public static PlayerData LoadPlayer()
    {
        string path = Application.dataPath + "/rzz/player.rzz";
        if (File.Exists(path))
        {
            FileStream stream = new FileStream(path, FileMode.Open);

            PlayerData data;
            try
            {
                data = PlayerData.Read(new BinaryReader(stream));
            }
            catch (IOException)
            {
                data = null;
            }
            stream.Close();
            return data;
        }
        else return null;
    }
}
