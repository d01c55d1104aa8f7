using System;
using UnityEngine;

// Starts the scene, then reads lines: "<message> [argument]" is sent to fireb as the scene's buttons send
// it, "type <text>" types into the sender's name field. After each line it prints the screen.
var scene = new Scene();
Console.Write(scene.Screen());
string line;
while ((line = Console.ReadLine()) != null)
{
    var words = line.Trim().Split(' ', 2);
    string argument = words.Length > 1 ? words[1] : null;
    if (words[0] == "") continue;
    Console.WriteLine("> " + line);
    if (words[0] == "type") scene.Type(argument ?? "");
    else scene.Send(words[0], argument);
    Console.Write(scene.Screen());
}
EngineLoop.Quit();
