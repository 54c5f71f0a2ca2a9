/*
 * Defines the serializable snapshot types that make up a saved recording: an ordered frame array,
 * each frame pairing an event text and timestamp with a match snapshot in the shape Match.Export
 * produces and the bot's state. Validate checks a loaded recording in full and throws
 * InvalidDataException at the first rule it breaks.
 */
using System;

namespace SimpleBackgammon.Core{
[Serializable]public sealed class OfferData{public int Kind;public int From;public int Level;public int Chain;}
[Serializable]public sealed class RoundData{public int Round;public int Winner;public int Level;public int Cube;public int Points;public int WhiteScore;public int BlackScore;public bool DoubleDeclined;}
[Serializable]public sealed class MatchData
{public Board Board=null!;public int Target,WhiteScore,BlackScore,Round,Cube,CubeOwner,Winner,WhiteRolls,BlackRolls;public bool Crawford,CrawfordUsed,HasPending,Jacoby,Holland,Beavers,HollandActive;
public OfferData? Pending;public Board[] History=null!;public RoundData[] Results=null!;}
[Serializable]public sealed class BotStateData
{public int Selection;public int Round;public int Rolls;public int Seed;public bool PreRollChecked;public bool ResignOffered;public bool UnfairDoubleUsed;
public BotProfile[] Profiles=null!;}

[Serializable]public sealed class RecordingFrame
{public string Event=null!;public string Utc=null!;public MatchData Match=null!;public BotStateData Bot=null!;
public int SelectedDie;public int SelectedSource=-2;}

[Serializable]public sealed class GameRecording
{
public const int CurrentSchema=1;
public string Format="SimpleBackgammon.Unity";public int Schema=CurrentSchema;public string AppVersion="3.0.0";
public string CreatedUtc=DateTime.UtcNow.ToString("O");public int Cursor;public string Language="de";public RecordingFrame[] Frames=null!;
/// <summary>
/// The checks run in this order so each one can rely on the ones before it; for example, the
/// frame-count check rejects a null array before Cursor is compared with its length.
/// </summary>
public void Validate()
{
Require(Format=="SimpleBackgammon.Unity"&&Schema==CurrentSchema,"Unbekanntes Speicherformat oder nicht unterstützte Version.");
Require(Frames!=null&&Frames.Length!=0&&Frames.Length<=20000,"Ungültige Anzahl aufgezeichneter Schritte.");
Require(Cursor>=0&&Cursor<Frames.Length,"Ungültige Wiedergabeposition.");
Require(DateTimeOffset.TryParse(CreatedUtc,out _),"Ungültiges Aufzeichnungsdatum.");
foreach(var f in Frames){Require(f!=null&&f.Event!=null&&f.Event.Length<=500&&DateTimeOffset.TryParse(f.Utc,out _),"Ungültiger Protokolleintrag.");
 // Each snapshot goes through the full Match.Restore validation, and the rebuilt match is
 // discarded. Because Restore rejects a null snapshot, f.Match.Round can be read safely below.
 Match.Restore(f.Match);var b=f.Bot;
 Require(b!=null&&b.Selection is>=0and<=8&&b.Round>=0&&b.Round<=f.Match.Round&&b.Rolls is>=0and<=10000,"Ungültiger BOT-Zustand.");
 // b is known to be non-null here because the check above throws otherwise.
 Require(b.Profiles!=null&&b.Profiles.Length==3&&Array.TrueForAll(b.Profiles,p=>p!=null&&p.Valid),"Ungültige BOT-Profile.");
 Require(f.SelectedSource is>=-2and<24&&f.SelectedDie is>=0and<=6,"Ungültige Auswahl.");}
}
/// <summary>
/// Match's loading checks use this too, so every rejection of loaded data surfaces as
/// InvalidDataException.
/// </summary>
internal static void Require(bool ok,string message){if(!ok)throw new System.IO.InvalidDataException(message);}
}}
