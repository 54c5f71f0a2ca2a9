/*
 * Holds bot settings, validated field by field through Valid, with Standard building one of five
 * presets selected by index 0 to 4 and Copy making a shallow copy. Preset search depth is 0 for
 * index 0, 2 for indexes 3 and 4, and 1 otherwise. BotPlan and BotRoll carry search results and
 * dice choices.
 */
using System;
namespace SimpleBackgammon.Core{[Serializable]public sealed class BotProfile{public string Name="Eigener BOT";public int Evaluation,Depth=1,Risk=50,DoubleChance=70,DoubleAfter=5,ResignChance=95,BaseStandard=-1;public BotProfile Copy()=>(BotProfile)MemberwiseClone();public static BotProfile Standard(int index){if(index<0||index>4)throw new ArgumentOutOfRangeException(nameof(index));return new BotProfile{Name=new[]{"Anfänger","Fortgeschritten","Erfahren","Experte","Unfairer Spieler"}[index],Depth=index==0?0:index>=3?2:1,BaseStandard=index};}public bool Valid=>!string.IsNullOrWhiteSpace(Name)&&Name.Length<=32&&Evaluation>=0&&Evaluation<=3&&Depth>=0&&Depth<=2&&Risk>=0&&Risk<=100&&DoubleChance>=50&&DoubleChance<=100&&DoubleAfter>=0&&DoubleAfter<=30&&ResignChance>=50&&ResignChance<=100&&BaseStandard>=-1&&BaseStandard<=4;public bool Unfair=>BaseStandard==4;}
/// <summary>
/// BotPlan starts with an empty move array rather than null; ChosenDouble is true only when a
/// chosen roll shows equal dice.
/// </summary>
public sealed class BotPlan{public Move[] Moves=Array.Empty<Move>();public int Nodes,CompletedDepth;public bool BudgetReached;}public sealed class BotRoll{public int First,Second;public bool Chosen;public bool ChosenDouble=>Chosen&&First==Second;}
}
