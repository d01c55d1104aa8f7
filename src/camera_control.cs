using UnityEngine;
using System.IO;

// принимает сообщения от fireb на главной камере
public class camera_control : MonoBehaviour
{
    // можно ли публиковать механизмы (игрок не в бан-листе)
    public bool can_publish = false;
    // имя загруженного механизма пользователя
    public string loaded_apparat_name;
    // данные загруженного механизма
    public byte[] loaded_data;

    void Awake()
    {
        // папка сохранений игры
        Directory.CreateDirectory(Application.persistentDataPath + "/saves1");
    }

    void BanControl(bool not_banned)
    {
        can_publish = not_banned;
    }

    void SetLoadedApparatName(string name)
    {
        loaded_apparat_name = name;
    }

    void Loading(string save_name)
    {
        loaded_data = File.ReadAllBytes(Application.persistentDataPath + "/saves1/" + save_name + ".gn");
        print(loaded_apparat_name + " loaded: " + loaded_data.Length + " bytes");
    }
}
