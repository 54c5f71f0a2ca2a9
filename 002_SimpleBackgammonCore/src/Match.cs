/*
 * Holds a backgammon match between white (1) and black (-1) under the cube, Crawford, Jacoby,
 * Holland and beaver options. Each action method checks its preconditions, then returns a changed
 * copy built by Copy and leaves the receiver untouched. Play pushes boards onto a per-turn undo
 * history, and Finish books the round points into the score and the result list. Rule violations
 * in actions throw InvalidOperationException. FromOnline, Restore and Export convert to and from
 * external data, and those checks throw InvalidDataException through GameRecording.Require.
 */
using System;
using System.Collections.Generic;
using System.Linq;
namespace SimpleBackgammon.Core{public enum OfferKind{Double,Resignation}
public sealed class Match
{public Board Board{get;private set;}=Board.Initial();public int Target{get;private set;}
public int WhiteScore{get;private set;}public int BlackScore{get;private set;}public int Round{get;private set;}=1;public int Cube{get;private set;}=1;
public int CubeOwner{get;private set;}public int Winner{get;private set;}public bool Crawford{get;private set;}public bool CrawfordUsed{get;private set;}
public Offer? Pending{get;private set;}public bool Jacoby{get;private set;}public bool Holland{get;private set;}public bool Beavers{get;private set;}
public int WhiteRolls{get;private set;}public int BlackRolls{get;private set;}public bool HollandActive{get;private set;}
/// <summary>
/// history holds the boards from before each move of the current turn, newest last. RollDice,
/// EndTurn and Finish clear it, so Undo never crosses a roll, a turn or a round end.
/// </summary>
List<Board> history=new();List<RoundResult> results=new();
public IReadOnlyList<RoundResult> Results=>results.AsReadOnly();public bool RoundEnded=>Board.Winner!=0;public bool CanUndo=>!RoundEnded&&Pending==null&&history.Count>0;
/// <summary>
/// In a one-point match Crawford and CrawfordUsed both start true, so CanDouble returns false for
/// the whole match.
/// </summary>
public static Match Start(int target,bool jacoby=false,bool holland=false,bool beavers=false){Require(target>=1&&target<=99,"Target must be between 1 and 99.");return new Match{Target=target,Crawford=target==1,CrawfordUsed=target==1,Jacoby=jacoby,Holland=holland,Beavers=beavers};}
static void Require(bool ok,string message){if(!ok)throw new InvalidOperationException(message);}
/// <summary>
/// MemberwiseClone copies only references, so Board and both lists are duplicated here to keep the
/// original unaffected.
/// </summary>
Match Copy(){var m=(Match)MemberwiseClone();m.Board=Board.Copy();m.history=new(history);m.results=new(results);return m;}
void RequireTurn(int player){Require(player==1||player==-1,"Invalid player.");Require(Winner==0&&!RoundEnded,"Round or match ended.");Require(Pending==null,"Answer the offer first.");Require(Board.Turn==player,"Other player's turn.");}
public bool CanDouble(int player)
{if(player!=1&&player!=-1||Winner!=0||RoundEnded||Pending!=null||Board.Turn!=player||Board.Rolled||Crawford)return false;
// Holland: in the round after Crawford, each side must have rolled at least twice before anyone
// may double.
if(HollandActive&&(WhiteRolls<2||BlackRolls<2))return false;
if(CubeOwner!=0&&CubeOwner!=player)return false;
// The cube may only grow while it is below the larger remaining need. Example: target 5, white 3,
// black 1 gives needs of 2 and 4, so cubes 1 and 2 may be doubled and cube 4 may not.
return Cube<Math.Max(Target-WhiteScore,Target-BlackScore);}
public bool CanBeaver(int player){return Beavers&&(player==1||player==-1)&&Winner==0&&!RoundEnded&&Pending?.Kind==OfferKind.Double&&Pending.From==-player&&Pending.Chain<2;}
/// <summary>
/// The cube doubles at once and the player who beavers owns it, then a new double comes back from
/// them with the chain raised by one. Chain &lt; 2 allows one beaver and one raccoon in answer.
/// </summary>
public Match Beaver(int player){Require(CanBeaver(player),"Beaver unavailable.");var m=Copy();int n=Pending!.Chain;m.Cube*=2;m.CubeOwner=player;m.Pending=new Offer(OfferKind.Double,player,2,n+1);return m;}
/// <summary>
/// Clearing history here means moves made before this roll cannot be undone afterwards.
/// </summary>
public Match RollDice(int player,int first,int second){RequireTurn(player);var m=Copy();m.Board=Rules.SetRoll(Board,first,second);m.history.Clear();if(player==1)m.WhiteRolls++;else m.BlackRolls++;return m;}
public Match Play(int player,Move move)
{RequireTurn(player);var m=Copy();m.Board=Rules.Commit(Board,move);m.history.Add(Board.Copy());
if(m.Board.Winner!=0)m.Finish(player,Rules.RoundValue(m.Board,player));return m;}
public Match Undo(int player){RequireTurn(player);Require(CanUndo,"Nothing to undo.");var m=Copy();m.Board=m.history[^1].Copy();m.history.RemoveAt(m.history.Count-1);return m;}
public Match EndTurn(int player){RequireTurn(player);var m=Copy();m.Board=Rules.EndTurn(Board);m.history.Clear();return m;}
public Match OfferDouble(int player){RequireTurn(player);Require(CanDouble(player),"Doubling unavailable.");var m=Copy();m.Pending=new Offer(OfferKind.Double,player,2);return m;}
public Match OfferResignation(int player,int level){RequireTurn(player);Require(level>=1&&level<=3,"Invalid resignation level.");var m=Copy();m.Pending=new Offer(OfferKind.Resignation,player,level);return m;}
public Match Answer(int player,bool accept)
{Require(player==1||player==-1,"Invalid player.");Require(Winner==0&&!RoundEnded&&Pending!=null&&Pending.From==-player,"No offer for this player.");var m=Copy();var o=m.Pending!;m.Pending=null;
if(o.Kind==OfferKind.Double)
{if(accept){m.Cube*=2;if(o.Chain==0)m.CubeOwner=player;}else m.Finish(o.From,1,true);}
else if(accept)m.Finish(player,o.Level);return m;}
/// <summary>
/// Jacoby: while the cube is still centred (owner 0), a level above 1 scores as 1.
/// </summary>
public int ScoredLevel(int level)=>Jacoby&&level>1&&CubeOwner==0?1:level;
/// <summary>
/// Finish runs on the copy, so it writes to the copy's own Board. It adds cube times scored level
/// to the winner and records the round. The match is won as soon as either score reaches Target.
/// </summary>
void Finish(int player,int level,bool doubleDeclined=false){level=ScoredLevel(level);Board.Winner=player;if(player==1)WhiteScore+=Cube*level;else BlackScore+=Cube*level;results.Add(new RoundResult(Round,player,level,Cube,WhiteScore,BlackScore,doubleDeclined));
history.Clear();Pending=null;if(WhiteScore>=Target||BlackScore>=Target)Winner=player;}
public Match NextRound()
{Require(Winner==0&&RoundEnded,"Cannot start next round.");var m=Copy();bool wasCrawford=Crawford;m.Board=Board.Initial();m.Round++;m.Cube=1;m.CubeOwner=0;m.Pending=null;m.history.Clear();
// Crawford applies once, in the first round where a player stands one point from the target.
// Example: at target 5, once white reaches 4, the next round is Crawford and CrawfordUsed blocks
// it from recurring.
m.Crawford=!m.CrawfordUsed&&(m.WhiteScore==m.Target-1||m.BlackScore==m.Target-1);if(m.Crawford)m.CrawfordUsed=true;m.WhiteRolls=0;m.BlackRolls=0;
// wasCrawford is the previous round's flag, so HollandActive is true only in the round right after
// the Crawford round.
m.HollandActive=Holland&&wasCrawford&&!m.Crawford;return m;}
public static Match FromOnline(Board board,int target,int white,int black,int round,int cube,int owner,int winner,bool crawford,bool used,Offer? offer,bool jacoby=false,bool holland=false,bool beavers=false,int whiteRolls=0,int blackRolls=0,bool hollandActive=false)
{
ValidateBoard(board);
Check(target is>=1 and<=9999&&white>=0&&black>=0&&round>=1,"Invalid online score.");
// Limits here differ from Restore: the target may go up to 9999 and the cube up to 16384, but it
// must still be a power of two.
Check(cube is>=1 and<=16384&&(cube&(cube-1))==0&&(owner==0||Player(owner)),"Invalid online cube.");
Check((winner==0||Player(winner))&&(!crawford||cube==1),"Invalid online winner or Crawford state.");
Check(whiteRolls>=0&&blackRolls>=0,"Invalid online roll counters.");
// rolled is true when the offer comes from the player on turn. A resignation must come from that
// player; a double must come from them when its chain is even and from the opponent when it is
// odd.
bool rolled=offer==null||offer.From==board.Turn;bool doubleRolled=offer==null||offer.Kind!=OfferKind.Double||offer.Chain%2==0==rolled;
Check(offer==null||(Player(offer.From)&&offer.Level is>=1and<=3&&offer.Chain is>=0and<=2&&board.Winner==0&&(offer.Kind==OfferKind.Resignation?rolled:doubleRolled)),"Invalid online offer.");
return new Match{Board=board.Copy(),Target=target,WhiteScore=white,BlackScore=black,Round=round,Cube=cube,CubeOwner=owner,Winner=winner,
Crawford=crawford,CrawfordUsed=used,Pending=offer,Jacoby=jacoby,Holland=holland,Beavers=beavers,WhiteRolls=whiteRolls,BlackRolls=blackRolls,HollandActive=hollandActive,
history=[],results=[]};
}
public MatchData Export()=>new(){Board=Board.Copy(),Target=Target,WhiteScore=WhiteScore,BlackScore=BlackScore,Round=Round,Cube=Cube,
CubeOwner=CubeOwner,Winner=Winner,Crawford=Crawford,CrawfordUsed=CrawfordUsed,HasPending=Pending!=null,Jacoby=Jacoby,Holland=Holland,Beavers=Beavers,WhiteRolls=WhiteRolls,BlackRolls=BlackRolls,HollandActive=HollandActive,
Pending=Pending==null?null:new OfferData{Kind=(int)Pending.Kind,From=Pending.From,Level=Pending.Level,Chain=Pending.Chain},History=history.Select(b=>b.Copy()).ToArray(),
Results=results.Select(r=>new RoundData{Round=r.Round,Winner=r.Winner,Level=r.Level,Cube=r.Cube,Points=r.Points,WhiteScore=r.WhiteScore,BlackScore=r.BlackScore,DoubleDeclined=r.DoubleDeclined}).ToArray()};

static void Check(bool ok,string message)=>GameRecording.Require(ok,message);
static bool Player(int p)=>p is 1 or -1;static bool CubeValue(int v)=>v is >=1 and<=128&&(v&(v-1))==0;
static void ValidateBoard(Board b)
{
Check(b!=null&&b.Points!=null&&b.Points.Length==24,"Ungültiges Brett.");
Check(Player(b.Turn)&&(b.Winner==0||Player(b.Winner)),"Ungültiger Spieler.");
Check(b.Points.All(n=>n>=-15&&n<=15)&&b.WhiteBar>=0&&b.WhiteBar<=15&&b.BlackBar>=0&&b.BlackBar<=15&&
b.WhiteOff>=0&&b.WhiteOff<=15&&b.BlackOff>=0&&b.BlackOff<=15,"Ungültige Steinzahlen.");
// Positive point counts are white checkers and negative ones black, so each side's points, bar and
// borne-off checkers must add up to 15.
Check(b.Points.Where(n=>n>0).Sum()+b.WhiteBar+b.WhiteOff==15&&-b.Points.Where(n=>n<0).Sum()+b.BlackBar+b.BlackOff==15,"Es müssen je 15 Steine vorhanden sein.");
Check(b.Dice!=null&&b.Roll!=null&&b.Dice.Length<=4&&b.Roll.Length<=4&&b.Dice.Concat(b.Roll).All(d=>d is>=1and<=6),"Ungültige Würfel.");
if(!b.Rolled)Check(b.Dice.Length==0&&b.Roll.Length==0,"Würfel ohne Wurf.");
else
{
// The original roll is either two different values or four equal values from a double.
Check((b.Roll.Length==2&&b.Roll[0]!=b.Roll[1])||(b.Roll.Length==4&&b.Roll.All(d=>d==b.Roll[0])),"Ungültiger ursprünglicher Wurf.");
// Counted per value, the remaining dice must be a sub-multiset of the roll. Example: roll 3,5 with
// remaining 5,5 fails because 5 occurs once in the roll.
foreach(int d in b.Dice.Distinct())Check(b.Dice.Count(x=>x==d)<=b.Roll.Count(x=>x==d),"Zu viele verbleibende Würfel.");
}
Check(b.WhiteOff!=15||b.Winner==1,"Fehlender Rundensieg.");
Check(b.BlackOff!=15||b.Winner==-1,"Fehlender Rundensieg.");
}
static bool SameBoard(Board a,Board b)=>a.Points.SequenceEqual(b.Points)&&a.Dice.SequenceEqual(b.Dice)&&a.Roll.SequenceEqual(b.Roll)&&
 a.WhiteBar==b.WhiteBar&&a.BlackBar==b.BlackBar&&a.WhiteOff==b.WhiteOff&&a.BlackOff==b.BlackOff&&a.Turn==b.Turn&&a.Rolled==b.Rolled&&a.Winner==b.Winner;
public static Match Restore(MatchData d)
{Check(d!=null,"Spielstand fehlt.");ValidateBoard(d.Board);
Check(d.Target is>=1and<=99&&d.Round is>=1and<=200,"Ungültige Spiellänge oder Runde.");
// A cube above 1 must have an owner, and a cube of 1 must be centred.
Check(CubeValue(d.Cube)&&(d.CubeOwner==0||Player(d.CubeOwner))&&(d.Cube!=1?d.CubeOwner!=0:d.CubeOwner==0),"Ungültiger Doppler.");
Check(d.Winner==0||Player(d.Winner),"Ungültiger Matchsieger.");
// At most four history boards are allowed, one before each move of a turn.
Check(d.Results!=null&&d.Results.Length<=199&&d.History!=null&&d.History.Length<=4,"Ungültiger Verlauf.");
int white=0,black=0;bool expCrawford=d.Target==1,expUsed=d.Target==1;
// The result list is the source of truth for scores whenever it has entries. Without results (a
// new match, or an online match, whose rounds the server keeps) stored scores are taken as given.
bool hasResults=d.Results.Length!=0;
for(int i=0;i<d.Results.Length;i++)
{var r=d.Results[i];Check(r!=null&&r.Round==i+1&&Player(r.Winner)&&r.Level is>=1and<=3&&CubeValue(r.Cube)&&
 r.Points==r.Level*r.Cube&&(!r.DoubleDeclined||r.Level==1),"Ungültiges Rundenergebnis.");
 // expCrawford still refers to round i here, since it is updated only after the sums for round i
 // are checked.
 Check(!expCrawford||r.Cube==1,"Doppler während Crawford.");Check(white<d.Target&&black<d.Target,"Runde nach Matchende.");
 if(r.Winner==1)white+=r.Points;else black+=r.Points;Check(r.WhiteScore==white&&r.BlackScore==black,"Widersprüchliche Rundensummen.");
 // After the last result, with the board already won, that result belongs to the current round, so
 // its Crawford state is not advanced.
 if(i+1<d.Results.Length||d.Board.Winner==0)
 {expCrawford=!expUsed&&(white==d.Target-1||black==d.Target-1);expUsed|=expCrawford;}
}
if(hasResults)
{Check(d.WhiteScore==white&&d.BlackScore==black,"Widersprüchlicher Punktestand.");
 Check(d.Crawford==expCrawford&&d.CrawfordUsed==expUsed&&(!d.Crawford||d.Cube==1),"Ungültiger Crawford-Zustand.");}
else
{white=d.WhiteScore; black=d.BlackScore;Check(!d.Crawford||d.Cube==1,"Ungültiger Crawford-Zustand.");}
bool ended=d.Board.Winner!=0;if(hasResults)
{Check(d.Round==d.Results.Length+(ended?0:1),"Runde und Ergebnisliste passen nicht zusammen.");
 Check(!ended||(d.Results.Length!=0&&d.Results[^1].Winner==d.Board.Winner&&d.Results[^1].Cube==d.Cube),"Rundensieger stimmt nicht.");}
// If results exist, the match winner is derived from them; otherwise the stored value is used. A
// match win is only valid on a board whose round has ended.
int wonMatch=hasResults?(white>=d.Target?1:black>=d.Target?-1:0):d.Winner;
Check(d.Winner==wonMatch&&(wonMatch==0|ended),"Widersprüchlicher Matchsieger.");
Check(!ended||(!d.HasPending&&d.History.Length==0),"Angebot oder Undo nach Rundenschluss.");
if(d.HasPending)
{var o=d.Pending;Check(o!=null,"Angebot fehlt.");bool onTurn=o!.From==d.Board.Turn;
 // As in FromOnline: a resignation comes from the player on turn; a double with an even chain too,
 // one with an odd chain (a beaver) from the opponent.
 Check(!ended&&o.Kind is>=0and<=1&&o.Level is>=1and<=3&&o.Chain is>=0and<=2&&(o.Kind==1?onTurn:o.Chain%2==0==onTurn),"Ungültiges Angebot.");
 // A fresh double is checked under the normal doubling rules; a beaver or raccoon has already
 // taken the cube for the one who made it.
 if(o.Kind==0)Check(o.Level==2&&!d.Board.Rolled&&!d.Crawford&&(o.Chain==0?(d.CubeOwner==0||d.CubeOwner==o.From)&&d.Cube<Math.Max(d.Target-white,d.Target-black):d.CubeOwner==o.From),"Unzulässiges Doppelangebot.");}
foreach(var before in d.History)ValidateBoard(before);
// Each history board must, through some legal move, commit to exactly the next board, and the last
// one to the current board, so every Undo step restores a state that was actually played.
for(int i=0;i<d.History.Length;i++)
{var before=d.History[i];ValidateBoard(before);var after=i+1<d.History.Length?d.History[i+1]:d.Board;
Check(before.Turn==d.Board.Turn&&before.Rolled&&before.Winner==0,"Ungültiger Undo-Spieler.");
Check(Rules.Legal(before).Any(m=>SameBoard(Rules.Commit(before,m),after)),"Ungültiger Undo-Zug.");}
return new Match{Board=d.Board.Copy(),Target=d.Target,WhiteScore=white,BlackScore=black,Round=d.Round,Cube=d.Cube,CubeOwner=d.CubeOwner,Winner=d.Winner,
Crawford=d.Crawford,CrawfordUsed=d.CrawfordUsed,Jacoby=d.Jacoby,Holland=d.Holland,Beavers=d.Beavers,WhiteRolls=d.WhiteRolls,BlackRolls=d.BlackRolls,HollandActive=d.HollandActive,Pending=!d.HasPending?null:new Offer((OfferKind)d.Pending!.Kind,d.Pending.From,d.Pending.Level,d.Pending.Chain),
history=d.History.Select(b=>b.Copy()).ToList(),results=d.Results.Select(r=>new RoundResult(r.Round,r.Winner,r.Level,r.Cube,r.WhiteScore,r.BlackScore,r.DoubleDeclined)).ToList()};}
}}
