using SimpleBackgammon.Core;
using SimpleBackgammon.Online;
using SimpleBackgammon.Presentation;
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UIElements;
#if UNITY_ANDROID && !UNITY_EDITOR
using UnityEngine.Android;
#endif

namespace SimpleBackgammon.Prototype
{
    public sealed partial class Prototype
    {
        readonly bool[] customBotConfigured=new bool[3];
        int selectedBot=2;int botSeed=3000;
        readonly System.Random diceRandom=new System.Random();
        readonly Queue<Move> plannedMoves=new Queue<Move>();
        readonly Dictionary<string,Texture2D> directoryAvatars=new Dictionary<string,Texture2D>();
        readonly Dictionary<string,string> directoryAvatarSources=new Dictionary<string,string>();
        readonly List<Sprite> countrySprites=new List<Sprite>();
        readonly List<Texture2D> avatarTextures=new List<Texture2D>();
        bool accessSaved=true;
        [SerializeField] string onlineEndpoint="https://bgserver.example/bg/server/api.php";
        string handledImportUrl="";
        List<Move> legal=new List<Move>();
        int selected=-2;
    }
}
