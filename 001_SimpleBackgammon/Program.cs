// The start: the host's part only. It creates a GameObject, adds the game's Prototype component,
// which builds its whole UI in OnEnable, and hands control to the Unity stand-in's player loop.
using System;
using UnityEngine;

var host = new GameObject("Simple Backgammon");
host.AddComponent<SimpleBackgammon.Prototype.Prototype>();
Player.Run(Console.In, Console.Out);
