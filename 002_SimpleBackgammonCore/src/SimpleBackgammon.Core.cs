/*
 * Implements backgammon state and rules on a 24-point board where positive counts are white
 * (player 1) checkers and negative counts are black (player -1). Rules.Legal asks Moves for
 * single-die steps, uses Apply on copied boards to search how many dice each line can use, and
 * keeps only maximal first moves. A turn runs SetRoll, then Commit for each die, then EndTurn once
 * Legal is empty.
 */
using System;
using System.Collections.Generic;
using System.Linq;
namespace SimpleBackgammon.Core{[Serializable]public sealed class Board{public int[] Points=new int[24];public int WhiteBar,BlackBar,WhiteOff,BlackOff,Turn=1;public int[] Dice=Array.Empty<int>();public bool Rolled;public int[] Roll=Array.Empty<int>();public int Winner;public static Board Initial(){var b=new Board();foreach(var(p,n)in new[]{(23,2),(12,5),(7,3),(5,5),(0,-2),(11,-5),(16,-3),(18,-5)})b.Points[p]=n;return b;}public Board Copy(){var b=(Board)MemberwiseClone();b.Points=(int[])Points.Clone();b.Dice=(int[])Dice.Clone();b.Roll=(int[])Roll.Clone();return b;}public int Bar(int player)=>player==1?WhiteBar:BlackBar;public int Off(int player)=>player==1?WhiteOff:BlackOff;public int Pip(int player){int s=Bar(player)*25;for(int i=0;i<24;i++)if(Points[i]*player>0)s+=Math.Abs(Points[i])*(player==1?i+1:24-i);return s;}}
/// <summary>
/// Bar and Off are sentinel indexes outside 0..23; ToString prints points one-based.
/// </summary>
public readonly struct Move:IEquatable<Move>{public const int Bar=-1,Off=24;public readonly int From,To,Die;public Move(int from,int to,int die){From=from;To=to;Die=die;}public bool Equals(Move m)=>From==m.From&&To==m.To&&Die==m.Die;public override bool Equals(object obj)=>obj is Move m&&Equals(m);public override int GetHashCode()=>(From*31+To)*7+Die;public override string ToString()=>$"{(From==Bar?"bar":(From+1).ToString())} → {(To==Off?"off":(To+1).ToString())} ({Die})";}
/// <summary>
/// Every board-changing method returns a new copy and never alters its input.
/// </summary>
public static class Rules{
/// <summary>
/// White's home is indexes 0-5 and black's is 18-23; any checker on the bar makes this false.
/// </summary>
public static bool AllHome(Board b,int p){if(b.Bar(p)>0)return false;for(int i=0;i<24;i++)if(b.Points[i]*p>0&&(p==1?i>=6:i<18))return false;return true;}
/// <summary>
/// With checkers on the bar the loop starts at Bar and breaks after it, so only entries are
/// produced. A target is open when its count times p is at least -1, so it is empty, own, or a
/// single opposing blot. Bearing off with a die above the pip count is allowed only when no own
/// checker lies farther back; for example, white with die 5 at index 2 needs no white checker above
/// index 2.
/// </summary>
public static List<Move> Moves(Board b,int p,int die){var ms=new List<Move>();for(int i=b.Bar(p)>0?Move.Bar:0;i<24;i++){if(i!=Move.Bar&&b.Points[i]*p<=0)continue;int to=i==Move.Bar?p==1?24-die:die-1:i-p*die;if(to>=0&&to<24){if(b.Points[to]*p>=-1)ms.Add(new Move(i,to,die));}
else if(i!=Move.Bar&&AllHome(b,p)){int pip=p==1?i+1:24-i;bool ok=die==pip;if(die>pip){ok=true;for(int j=0;j<24;j++)if(b.Points[j]*p>0&&(p==1?j>i:j<i))ok=false;}if(ok)ms.Add(new Move(i,Move.Off,die));}if(i==Move.Bar)break;}return ms;}
/// <summary>
/// A lone opposing checker is cleared to zero and sent to its bar before the mover's checker is
/// added.
/// </summary>
internal static Board Apply(Board b,int p,Move m){b=b.Copy();if(m.From==Move.Bar){if(p==1)b.WhiteBar--;else b.BlackBar--;}else b.Points[m.From]-=p;if(m.To==Move.Off){if(p==1)b.WhiteOff++;else b.BlackOff++;}else{if(b.Points[m.To]==-p){b.Points[m.To]=0;if(p==1)b.BlackBar++;else b.WhiteBar++;}b.Points[m.To]+=p;}if(b.Off(p)==15)b.Winner=p;return b;}
/// <summary>
/// Recursively counts the most dice playable in sequence; Distinct avoids repeating identical dice
/// from doubles.
/// </summary>
private static int MaxPlayable(Board b,int[] dice){if(b.Winner!=0)return 0;int max=0;foreach(int die in dice.Distinct()){var rest=dice.ToList();rest.Remove(die);foreach(var m in Moves(b,b.Turn,die))max=Math.Max(max,1+MaxPlayable(Apply(b,b.Turn,m),rest.ToArray()));}return max;}
/// <summary>
/// When only one die of a non-double can be used, the higher die is required if possible; with dice
/// 6 and 3, only 6-moves remain when any exist.
/// </summary>
public static List<Move> Legal(Board b){var found=new List<(Move Move,int Playable)>();if(b.Winner!=0)return new List<Move>();foreach(int die in b.Dice.Distinct()){var rest=b.Dice.ToList();rest.Remove(die);foreach(var m in Moves(b,b.Turn,die))found.Add((m,1+MaxPlayable(Apply(b,b.Turn,m),rest.ToArray())));}if(found.Count==0)return new List<Move>();int max=found.Max(x=>x.Playable);var result=found.Where(x=>x.Playable==max).Select(x=>x.Move).Distinct().ToList();if(max==1&&b.Dice.Length==2&&b.Dice[0]!=b.Dice[1]){var high=result.Where(x=>x.Die==b.Dice.Max()).ToList();if(high.Count>0)result=high;}return result;}
public static Board Commit(Board b,Move move){if(!b.Rolled||!Legal(b).Contains(move))throw new InvalidOperationException("Illegal move.");var next=Apply(b,b.Turn,move);var dice=next.Dice.ToList();dice.Remove(move.Die);next.Dice=dice.ToArray();return next;}
/// <summary>
/// Doubles produce four dice; Roll keeps the unconsumed original for display.
/// </summary>
public static Board SetRoll(Board b,int first,int second){if(b.Rolled||b.Winner!=0||first<1||first>6||second<1||second>6)throw new InvalidOperationException("Invalid roll.");b=b.Copy();b.Rolled=true;b.Dice=first==second?new[]{first,first,first,first}:new[]{first,second};b.Roll=(int[])b.Dice.Clone();return b;}
public static Board EndTurn(Board b){if(!b.Rolled||b.Winner!=0||Legal(b).Count>0)throw new InvalidOperationException("Turn cannot end.");b=b.Copy();b.Turn=-b.Turn;b.Rolled=false;b.Dice=Array.Empty<int>();b.Roll=Array.Empty<int>();return b;}
/// <summary>
/// Scores 1 if the loser has borne off any checker, 3 if the loser is on the bar or inside the
/// winner's home, else 2.
/// </summary>
public static int RoundValue(Board b,int winner){if(b.Off(-winner)>0)return 1;if(b.Bar(-winner)>0)return 3;for(int i=0;i<24;i++)if(b.Points[i]*winner<0&&(winner==1?i<6:i>=18))return 3;return 2;}}
}
