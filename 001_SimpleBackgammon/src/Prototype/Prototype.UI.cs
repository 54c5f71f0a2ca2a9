/*
 * Holds static lookup tables for the lobby, match rules, standard bots and themes, plus the score
 * panel labels and the recording state used by playback. Parallel arrays are read by the same
 * index, and the journal fields are replaced wholesale during replay.
 */
using SimpleBackgammon.Core;
using SimpleBackgammon.Online;
using SimpleBackgammon.Presentation;
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UIElements;

namespace SimpleBackgammon.Prototype {
public sealed partial class Prototype {
/// <summary>
/// This array and LobbyTabKeys are parallel. Tab i uses entry i of each, so both must keep six
/// entries in the same order.
/// </summary>
static readonly string[] LobbyTabIcons={"players","bots","hourglass","gamepad","help","trophy"};
static readonly string[] LobbyTabKeys={"lobby.2","bots","lobby.0","lobby.1","help","tournaments"};
static readonly (string key,string name,string text)[] MatchRuleOptions={
("jacoby","Jacoby-Regel","Ohne Verdopplung zählt ein Gammon oder Backgammon nur einfach. Erst wenn der Dopplerwürfel in dieser Partie eingesetzt wurde, zählen Gammon (doppelt) und Backgammon (dreifach) voll."),
("holland","Holland-Regel","In der Runde direkt nach der Crawford-Runde darf erst verdoppelt werden, wenn beide Spieler in dieser Runde schon mindestens zweimal gewürfelt haben."),
("beavers","Beaver / Raccoon","Wer eine Verdopplung angeboten bekommt, darf sie annehmen und sofort selbst zurückverdoppeln (Beaver) und behält dabei den Dopplerwürfel. Der ursprüngliche Doppler darf danach noch einmal mit einem Raccoon kontern. Danach ist Schluss.")};
/// <summary>
/// This array and StandardBotElo have five entries each, the same count as standard bot selections
/// 1 to 5.
/// </summary>
static readonly string[] StandardBotPr={"12","6","3","1.5","1.5"};
static readonly string[] StandardBotElo={"800","1200","1500","1800","1800"};
static readonly Dictionary<string,Sprite> lobbyIconSprites=new Dictionary<string,Sprite>();
static readonly Color PopupInputNormalBg=new Color(0.17254902f,0.20392157f,0.25490198f);
static readonly Color PopupInputActiveBg=new Color(0.21568628f,0.27450982f,0.35686275f);
/// <summary>
/// The length of this array bounds the theme index that LoadSettings clamps.
/// </summary>
static readonly string[] themeKeys={"Klassisch","Ozean","Wald","Schiefer","Pflaume"};
readonly Label[] statName=new Label[2],statCode=new Label[2],statPoints=new Label[2],statChance=new Label[2],statPip=new Label[2],statOffBar=new Label[2];
// ---------- Recording, inspection and archive ----------
readonly Queue<Move> autoPlayMoves=new Queue<Move>();
/// <summary>
/// Not readonly, because entering and leaving playback swaps in whole new lists.
/// </summary>
List<RecordingFrame> journal=new List<RecordingFrame>();
/// <summary>
/// Stamped once in round-trip "O" format when the object is created. Loading or returning from a
/// replay overwrites it.
/// </summary>
string recordingCreated=DateTime.UtcNow.ToString("O");
int autoPlayDirection=1;
float autoPlaySpeed=1f;
readonly List<Button> autoPlayButtons=new List<Button>();}}
