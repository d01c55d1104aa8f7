using UnityEngine;
using System.IO;

public class localise : MonoBehaviour
{
    // тексты игры, по одному в строке файла языка
    public string[] language;

    void Awake()
    {
        language = File.ReadAllLines(Path.Combine(Application.streamingAssetsPath, "language.txt"));
    }
}
