/*
 * Chooses moves and makes doubling, resigning and accepting decisions for a backgammon computer
 * player, and estimates win chances and loss levels. A choice starts in Choose. Turns does a
 * depth-first walk of every full turn for the current dice, Evaluate scores each result, and
 * Expected averages the scores over the opponent's 21 distinct rolls. One Search instance is
 * shared by every Turns call in a decision, so one node and time budget covers the whole search.
 * Going over the budget throws Limit, and Choose then keeps the best plan found so far. Offer and
 * RoundResult are immutable records of a pending offer and of a finished round.
 */
namespace SimpleBackgammon.Core;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;

public static partial class Bot
{
    /// <summary>
    /// Thrown only by Search.Tick when the budget runs out. Choose and Roll catch it so they can
    /// return their best partial result.
    /// </summary>
    sealed class Limit : Exception { }

    sealed partial class Search
    {
        public readonly CancellationToken Cancel;
        /// <summary>
        /// Counts every Tick on this Search, across all Turns calls that share it.
        /// </summary>
        public int Nodes;
        readonly int maxNodes, milliseconds;
        /// <summary>
        /// The stopwatch starts when the Search is constructed, so the time limit counts from then.
        /// </summary>
        readonly Stopwatch clock = Stopwatch.StartNew();

        public Search(CancellationToken cancel, int nodes, int ms)
        {
            Cancel = cancel;
            maxNodes = nodes;
            milliseconds = ms;
        }

        /// <summary>
        /// Called once for each visited state in Walk. Cancellation is checked first, so it
        /// surfaces as OperationCanceledException rather than Limit. With maxNodes 180000, the
        /// 180001st tick throws.
        /// </summary>
        public void Tick()
        {
            Nodes++;
            Cancel.ThrowIfCancellationRequested();
            if (Nodes > maxNodes || clock.ElapsedMilliseconds > milliseconds)
                throw new Limit();
        }
    }

    /// <summary>
    /// The dice are sorted so that [3,5] and [5,3] give the same key. The turn and the Rolled flag
    /// are not part of the key.
    /// </summary>
    static string Key(Board b) => string.Join(",", b.Points) + $"/{b.WhiteBar}/{b.BlackBar}/{b.WhiteOff}/{b.BlackOff}/" + string.Join(",", b.Dice.OrderBy(x => x));

    sealed class Candidate
    {
        public Board Board;
        public Move[] Moves;
        public double Score;
    }

    /// <summary>
    /// Returns the end-of-turn boards that use the largest number of dice. A board plus dice state
    /// reached again through another move order is expanded only once, so only the first path to
    /// each final board is kept.
    /// </summary>
    static List<Candidate> Turns(Board start, Search search)
    {
        var leaves = new Dictionary<string, Candidate>();
        var seen = new HashSet<string>();

        void Walk(Board b, List<Move> path)
        {
            search.Tick();
            var k = Key(b);
            // This state was already expanded through a different move order, and its leaf, if
            // any, is already recorded.
            if (!seen.Add(k))
                return;

            var any = false;
            if (b.Winner == 0)
            {
                // Distinct makes a double such as [4,4,4,4] branch once per level instead of four
                // identical times.
                foreach (int d in b.Dice.Distinct())
                {
                    foreach (var m in Rules.Moves(b, b.Turn, d))
                    {
                        any = true;
                        var nb = Rules.Apply(b, b.Turn, m);
                        var nd = nb.Dice.ToList();
                        // Remove deletes a single occurrence, so with doubles the remaining dice
                        // shrink by one per step.
                        nd.Remove(d);
                        nb.Dice = nd.ToArray();
                        // The path list is shared across the recursion, so each move is pushed
                        // before the recursive call and popped after it.
                        path.Add(m);
                        Walk(nb, path);
                        path.RemoveAt(path.Count - 1);
                    }
                }
            }

            // A state where no die can be played, or where the game is won, is a leaf. ToArray
            // copies the path because the list keeps changing.
            if (!any)
                leaves[k] = new Candidate { Board = b, Moves = path.ToArray() };
        }

        Walk(start, []);
        // With dice [6,2], if some sequences play both dice and others play only one, only the
        // two-move sequences survive.
        var max = leaves.Values.Max(x => x.Moves.Length);
        var result = leaves.Values.Where(x => x.Moves.Length == max).ToList();
        // When only one die of a non-double is playable, sequences using the higher die are kept
        // if any exist. For example, with [5,2] the plays with the 5 are preferred.
        if (max == 1 && start.Dice.Length == 2 && start.Dice[0] != start.Dice[1])
        {
            var high = result.Where(x => x.Moves[0].Die == start.Dice.Max()).ToList();
            if (high.Count > 0)
                result = high;
        }

        return result;
    }

    /// <summary>
    /// Yields the 21 unordered rolls. A non-double counts twice because it can come in either
    /// order, so the weights total 6/36 + 15 × 2/36 = 1.
    /// </summary>
    static IEnumerable<(int A, int B, double Probability)> Rolls()
    {
        for (int a = 1; a <= 6; a++)
        {
            for (int b = a; b <= 6; b++)
                yield return (a, b, a == b ? 1 / 36.0 : 2 / 36.0);
        }
    }

    /// <summary>
    /// Works on a copy and clears the dice with Rolled set to false, so Rules.SetRoll treats (a, d)
    /// as a fresh roll for that player.
    /// </summary>
    static Board Rolled(Board b, int player, int a, int d)
    {
        b = b.Copy();
        b.Turn = player;
        b.Rolled = false;
        b.Dice = Array.Empty<int>();
        return Rules.SetRoll(b, a, d);
    }

    /// <summary>
    /// Positive point values belong to one side and negative values to the other. The result is
    /// true when no checker is on either bar and every positive point index lies below every
    /// negative one. For example, positives on 0–5 and negatives on 18–23 give hi 5 and lo 18, a
    /// race. If one side has no checkers on points, hi stays -1 or lo stays 24, which also returns
    /// true.
    /// </summary>
    public static bool Race(Board b)
    {
        if (b.WhiteBar + b.BlackBar > 0)
            return false;

        int hi = -1, lo = 24;
        for (int i = 0; i < 24; i++)
        {
            if (b.Points[i] > 0)
                hi = i;
            if (b.Points[i] < 0)
                lo = Math.Min(lo, i);
        }

        return hi < lo;
    }

    /// <summary>
    /// Counts points holding two or more of p's checkers inside p's home: indices 0–5 for p = 1,
    /// and 18–23 otherwise.
    /// </summary>
    static int HomeMade(Board b, int p) => Enumerable.Range(0, 24)
        .Count(i => b.Points[i] * p >= 2 && (p == 1 ? i < 6 : i >= 18));

    /// <summary>
    /// Gives a one-sided heuristic score for p. Side 1 travels toward lower indices, so index i -
    /// p·d is ahead of the checker. The score covers bear-off, pips, bar, made points, anchors,
    /// tall stacks, blot exposure, longest run of made points and blocking ahead.
    /// </summary>
    static double Position(Board b, int p, BotProfile config)
    {
        int opp = HomeMade(b, -p), run = 0, best = 0;
        // Maps Risk so that 50 gives 0, 100 gives 1 and 0 gives -1.
        double risk = (config.Risk - 50) / 50.0;
        // The bar penalty grows with the square of the opponent's home points. Three such points
        // make each bar checker cost 8 + 18 = 26.
        double s = b.Off(p) * 8 - b.Pip(p) * .85 - b.Bar(p) * (8 + opp * opp * 2);
        for (int i = 0; i < 24; i++)
        {
            int n = b.Points[i] * p;
            if (n >= 2)
            {
                run++;
                best = Math.Max(best, run);
                s += 4;
                if (p == 1 ? i < 6 : i >= 18)
                    s += 7;
                if (p == 1 ? i >= 18 : i < 6)
                    s += 9;
                // Tall stacks are penalized. Six checkers on one point subtract (6 − 4) × 2.5 = 5.
                s -= Math.Max(0, n - 4) * 2.5;
            }
            else
            {
                run = 0;
            }

            // For a blot, count the die values 1–6 that would land an opposing checker exactly on
            // it. While the opponent has a checker on the bar, only the entry point for each die
            // counts.
            if (n == 1)
            {
                int attackers = 0;
                for (int d = 1; d <= 6; d++)
                {
                    if (b.Bar(-p) > 0)
                    {
                        if ((p == 1 ? d - 1 : 24 - d) == i)
                            attackers++;
                        continue;
                    }

                    int f = i - p * d;
                    if (f >= 0 && f < 24 && b.Points[f] * p < 0)
                        attackers++;
                }

                // Approximates the chance that either of two dice hits, ignoring combined moves.
                // Two attackers give 1 − (4/6)² ≈ 0.556.
                double exposure = 1 - Math.Pow((6 - attackers) / 6.0, 2);
                // The cost grows with the pips the blot would lose and with the opponent's home
                // strength. Risk 1 scales it by 0.65 and Risk −1 by 1.35.
                s -= exposure * ((p == 1 ? 24 - i : i + 1) * .85 + 12 + opp * opp * 3.5) * (1 - risk * .35);
                s -= 1.5;
            }
        }

        double trap = 0;
        for (int i = 0; i < 24; i++)
        {
            if (b.Points[i] * p <= 0)
                continue;

            int blockedBack = 0, current = 0;
            // Finds the longest run of opponent-made points ahead of checker i, in the direction p
            // travels.
            for (int j = i - p; j >= 0 && j < 24; j -= p)
            {
                if (b.Points[j] * p <= -2)
                {
                    current++;
                    blockedBack = Math.Max(blockedBack, current);
                }
                else
                {
                    current = 0;
                }
            }

            int escape = 0;
            for (int d = 1; d <= 6; d++)
            {
                int f = i - p * d;
                if (f >= 0 && f < 24 && b.Points[f] * p <= -2)
                    escape++;
            }

            // A full six-point block costs 40 per checker, and a block of 4 or 5 costs twice its
            // length per checker. Each blocked landing die adds another 0.5 per checker.
            trap += b.Points[i] * p * (blockedBack >= 6 ? 40 : blockedBack >= 4 ? blockedBack * 2 : 0) + b.Points[i] * p * escape * .5;
        }

        // The bonus for consecutive made points is capped at 5, so it adds at most 10.
        return s + Math.Min(best, 5) * 2 - trap;
    }

    /// <summary>
    /// Scores the board from player's view. A finished game scores ±100000, and a pure race uses
    /// only pip and borne-off differences. Otherwise the score is the difference of the two
    /// Position scores, plus terms chosen by Evaluation 1, 2 or 3, plus a Risk-scaled bar term.
    /// </summary>
    public static double Evaluate(Board b, int player, BotProfile config)
    {
        if (b.Winner != 0)
            return b.Winner == player ? 100000 : -100000;

        // Positive when player's Pip is lower than the opponent's.
        var pip = b.Pip(-player) - b.Pip(player);
        var off = b.Off(player) - b.Off(-player);
        if (Race(b))
            return pip * 1.25 + off * 8;

        var pos = Position(b, player, config) - Position(b, -player, config);
        int mine = 0;
        for (int i = 0; i < 24; i++)
        {
            if (b.Points[i] * player >= 2)
                mine++;
            if (b.Points[i] * player <= -2)
                mine--;
        }

        var made = HomeMade(b, player) - HomeMade(b, -player);
        var barPts = b.Bar(-player) - b.Bar(player);
        if (config.Evaluation == 1)
            pos = .45 * pos + 1.5 * pip + 8 * off;
        if (config.Evaluation == 2)
            pos += 5 * mine + 7 * made;
        if (config.Evaluation == 3)
            pos += 18 * barPts + 3 * made;

        // At Risk 100, one opponent checker on the bar adds 10. At Risk 0, the same checker
        // subtracts 10.
        return pos + (config.Risk - 50) / 50.0 * 10 * barPts;
    }

    /// <summary>
    /// Averages over all 21 rolls for the side next to move. That side is assumed to pick the turn
    /// best by its own Evaluate, and the result is scored for perspective. With depth above 1, the
    /// value blends 0.35 static with 0.65 of one more roll by the other side. The inner call passes
    /// depth 1, so the lookahead goes at most two rolls deep.
    /// </summary>
    static double Expected(Board b, int next, int perspective, BotProfile config, int depth, Search search)
    {
        if (b.Winner != 0)
            return Evaluate(b, perspective, config);

        double sum = 0;
        foreach (var r in Rolls())
        {
            var after = Turns(Rolled(b, next, r.A, r.B), search)
                .OrderByDescending(c => Evaluate(c.Board, next, config))
                .First();

            double value = Evaluate(after.Board, perspective, config);
            if (depth > 1 && after.Board.Winner == 0)
                value = .35 * value + .65 * Expected(after.Board, -next, perspective, config, 1, search);
            sum += r.Probability * value;
        }

        return sum;
    }

    /// <summary>
    /// All full turns are first ranked by static Evaluate. A winning turn, BaseStandard 0, Depth 0
    /// or a race returns that ranking's result. Otherwise the top candidates are rescored with one
    /// reply roll, and at Depth 2 the top three again with two rolls. result.Moves is updated after
    /// every candidate, so a Limit mid-loop leaves the best plan so far, marked with BudgetReached.
    /// The finally block records Nodes on every exit through it.
    /// </summary>
    public static BotPlan Choose(Board state, BotProfile profile, int seed, CancellationToken cancel = default)
    {
        if (profile == null || !profile.Valid)
            throw new ArgumentException("Invalid BOT profile");

        cancel.ThrowIfCancellationRequested();
        var legal = Rules.Legal(state);
        if (legal.Count == 0)
            return new BotPlan();

        // Starts the plan with the first legal move, so a Limit thrown inside the first Turns call
        // still leaves one move.
        var result = new BotPlan { Moves = [legal[0]] };
        var config = profile.Copy();
        int baseStd = config.BaseStandard;
        // Depth 2 gets 500000 nodes and 1800 ms. Other depths get 180000 nodes and 800 ms.
        var search = new Search(cancel, config.Depth == 2 ? 500_000 : 180_000, config.Depth == 2 ? 1800 : 800);
        try
        {
            var all = Turns(state, search).OrderByDescending(c => Evaluate(c.Board, state.Turn, config)).ToList();
            result.Moves = all[0].Moves;
            if (all[0].Board.Winner == state.Turn)
                return result;

            if (baseStd == 0)
            {
                var rng = new Random(seed);
                // About 30% of the time, one of the top five turns is picked at random. The same
                // seed reproduces the same choice.
                if (rng.NextDouble() < .30)
                    result.Moves = all[rng.Next(Math.Min(5, all.Count))].Moves;
                return result;
            }

            if (config.Depth == 0)
                return result;
            if (Race(state))
                return result;

            // Six candidates for BaseStandard 1, otherwise 12 at Depth 2 and 10 at other depths.
            int width = baseStd == 1 ? 6 : config.Depth == 2 ? 12 : 10;
            var cs = new List<Candidate>();
            foreach (var c in all.Take(width))
            {
                // Sets the weight given to the lookahead over the static score.
                double factor = baseStd == 1 ? .55 : .85;
                var score = (1 - factor) * Evaluate(c.Board, state.Turn, config) +
                            factor * Expected(c.Board, -state.Turn, state.Turn, config, 1, search);
                cs.Add(new Candidate { Moves = c.Moves, Board = c.Board, Score = score });
                result.Moves = cs.OrderByDescending(x => x.Score).First().Moves;
                result.CompletedDepth = 1;
            }

            if (config.Depth == 2)
            {
                Candidate best2 = null;
                // Only the three best depth-1 candidates are refined. best2 keeps just Moves and
                // Score, because those are all that is read from it.
                foreach (var c in cs.OrderByDescending(x => x.Score).Take(3))
                {
                    var s2 = .10 * Evaluate(c.Board, state.Turn, config) +
                             .90 * Expected(c.Board, -state.Turn, state.Turn, config, 2, search);
                    if (best2 == null || s2 > best2.Score)
                        best2 = new Candidate { Moves = c.Moves, Score = s2 };
                    result.Moves = best2.Moves;
                    result.CompletedDepth = 2;
                }
            }
        }
        catch (Limit)
        {
            result.BudgetReached = true;
        }
        finally
        {
            result.Nodes = search.Nodes;
        }

        return result;
    }

    /// <summary>
    /// Pip 50 with 10 borne off gives max((50+23)/24, (5+3)/4) = max(3, 2) = 3.
    /// </summary>
    static int Earliest(Board b, int p) => Math.Max((b.Pip(p) + 23) / 24, (15 - b.Off(p) + 3) / 4);

    /// <summary>
    /// Half the pip count rounded up. Pip 7 gives 4.
    /// </summary>
    static int Latest(Board b, int p) => (b.Pip(p) + 1) / 2;

    /// <summary>
    /// A finishes first with fewer turns, or with equal turns when turn equals A, the side now on
    /// roll.
    /// </summary>
    static bool Before(int turnsA, int playerA, int turnsB, int turn) => turnsA < turnsB || (turnsA == turnsB && turn == playerA);

    /// <summary>
    /// In a race before rolling, the turn bounds can settle the outcome at 1 or 0. Otherwise turn
    /// estimates feed a logistic. Non-race positions use a logistic of Evaluate under Standard(2).
    /// </summary>
    public static double WinChance(Board b, int p)
    {
        if (b.Winner != 0)
            return b.Winner == p ? 1 : 0;

        if (b.Pip(1) == 167 && b.Pip(-1) == 167 && b.WhiteOff + b.BlackOff + b.WhiteBar + b.BlackBar == 0 && b.Points.SequenceEqual(Board.Initial().Points))
            return .5;

        if (Race(b) && !b.Rolled)
        {
            if (Before(Latest(b, p), p, Earliest(b, -p), b.Turn))
                return 1;
            if (Before(Latest(b, -p), -p, Earliest(b, p), b.Turn))
                return 0;

            double mc = Math.Max(b.Pip(p) / 8.167, (15 - b.Off(p)) / 2.5);
            double oc = Math.Max(b.Pip(-p) / 8.167, (15 - b.Off(-p)) / 2.5);
            double d = oc - mc + (b.Turn == p ? .5 : -.5);
            // With mc = oc = 10 and p on roll, d = 0.5 and the scale is √20 × 0.3 ≈ 1.342, which
            // gives about 0.592.
            return 1 / (1 + Math.Exp(-d / Math.Max(.65, Math.Sqrt(mc + oc) * .3)));
        }

        // An Evaluate of 45 maps to about 0.731.
        return 1 / (1 + Math.Exp(-Evaluate(b, p, BotProfile.Standard(2)) / 45.0));
    }

    /// <summary>
    /// Returns 1 unless the loser has borne nothing off and the position is a race. It then sums,
    /// for each of the loser's checkers, the pips outside the loser's home (winnerCubes) and the
    /// pips inside the winner's home (winnerMensRolls). The result is compared with the winner's
    /// Latest turn count.
    /// </summary>
    public static int MinimumLossLevel(Board b, int loser)
    {
        if (b.Off(loser) > 0)
            return 1;

        int m = -loser;
        if (!Race(b))
            return 1;

        int winnerCubes = 0, winnerMensRolls = 0;
        for (int i = 0; i < 24; i++)
        {
            if (b.Points[i] * loser > 0)
            {
                int c = b.Points[i] * loser;
                winnerCubes += c * Math.Max(0, loser == 1 ? i - 5 : 18 - i);
                winnerMensRolls += c * Math.Max(0, loser == 1 ? i - 17 : 6 - i);
            }
        }

        int myFastest = Latest(b, m);
        // Turns are at least 1. For example, winnerCubes 30 gives (31+23)/24 = 2.
        int entryCubes = Math.Max(1, (winnerCubes + 1 + 23) / 24);
        if (!Before(myFastest, m, entryCubes, b.Turn))
            return 1;

        int menRolls = (winnerMensRolls + 23) / 24;
        // A menRolls of 0 means no loser checker is in the winner's home, so the level stops at 2.
        if (menRolls <= 0 || !Before(myFastest, m, menRolls, b.Turn))
            return 2;

        return 3;
    }

    /// <summary>
    /// Plays up to samples games from start, with Standard(0) moving both sides on random dice,
    /// within maxMs overall. Each game is capped at 200 loop steps, and unfinished games are not
    /// counted.
    /// </summary>
    public static int EstimateLossLevel(Board start, int loser, int samples = 32, int maxMs = 1800)
    {
        if (start.Off(loser) > 0)
            return 1;
        if (Race(start))
            return MinimumLossLevel(start, loser);

        int winner = -loser;
        var config = BotProfile.Standard(0);
        // Seeded from the tick count and the board hash, so repeated calls can differ.
        var rng = new Random(Environment.TickCount * 397 ^ start.GetHashCode());
        System.Diagnostics.Stopwatch clock = System.Diagnostics.Stopwatch.StartNew();
        int completed = 0;
        // Lower end of the 95% Wilson interval for count/completed. 14 of 16 gives about 0.640,
        // just short of 0.65. 15 of 16 gives about 0.717, which passes.
        double CertainLower(int count)
        {
            double n = completed;
            double p = count / n;
            double z = 1.96;
            double den = 1 + z * z / n;
            double center = (p + z * z / (2 * n)) / den;
            double width = z * Math.Sqrt(p * (1 - p) / n + z * z / (4 * n * n)) / den;
            return Math.Max(0, center - width);
        }

        int doubles = 0, mens = 0;
        for (int n = 0; n < samples && clock.ElapsedMilliseconds < maxMs; n++)
        {
            var sim = start.Copy();
            int cap = 200;
            while (sim.Winner == 0 && cap-- > 0 && clock.ElapsedMilliseconds < maxMs)
            {
                if (!sim.Rolled)
                    sim = Rules.SetRoll(sim, 1 + rng.Next(6), 1 + rng.Next(6));

                // When there is no legal play for the roll, the turn passes.
                if (Rules.Legal(sim).Count == 0)
                {
                    sim = Rules.EndTurn(sim);
                    continue;
                }

                var plan = Choose(sim, config, rng.Next());
                if (plan.Moves.Length == 0)
                {
                    sim = Rules.EndTurn(sim);
                    continue;
                }

                foreach (var m in plan.Moves)
                    sim = Rules.Commit(sim, m);
                // Ends the turn once the committed moves leave nothing playable.
                if (sim.Winner == 0 && Rules.Legal(sim).Count == 0)
                    sim = Rules.EndTurn(sim);
            }

            if (sim.Winner != 0)
            {
                completed++;
                if (sim.Winner == winner)
                {
                    int v = Rules.RoundValue(sim, winner);
                    if (v >= 2)
                        doubles++;
                    if (v == 3)
                        mens++;
                }
            }
        }

        // Fewer than 16 finished games give no reliable estimate, so the level falls back to 1.
        if (completed < 16)
            return 1;
        if (CertainLower(mens) >= .65)
            return 3;
        if (CertainLower(doubles) >= .65)
            return 2;
        return 1;
    }

    /// <summary>
    /// Side −1 is the bot here. Standard profiles (BaseStandard ≥ 0) wait 5 own rolls unless
    /// WhiteScore − BlackScore ≥ 2, then double at Evaluate ≥ 45. Other profiles wait DoubleAfter
    /// rolls and compare the win percentage with DoubleChance.
    /// </summary>
    public static bool DoubleNow(Match m, BotProfile c, int ownRolls)
    {
        if (!m.CanDouble(-1))
            return false;

        bool turn = c.BaseStandard >= 0
            ? ownRolls >= 5 || !(m.WhiteScore - m.BlackScore < 2)
            : ownRolls >= c.DoubleAfter;

        if (!turn)
            return false;

        if (c.BaseStandard >= 0)
            return Evaluate(m.Board, -1, c) >= 45;

        return WinChance(m.Board, -1) * 100 >= c.DoubleChance;
    }

    /// <summary>
    /// Considered only at the start of the bot's turn, before rolling, with no pending offer. In
    /// the first three rolls the bot resigns only when its own WinChance is 0.
    /// </summary>
    public static bool ResignNow(Match m, BotProfile c, int rolls)
    {
        if (m.RoundEnded || m.Board.Rolled || m.Board.Turn != -1 || m.Pending != null)
            return false;
        if (rolls < 3 && WinChance(m.Board, -1) > 0)
            return false;

        return WinChance(m.Board, 1) * 100 >= c.ResignChance;
    }

    /// <summary>
    /// A resignation is accepted when the offered level is at least MinimumLossLevel for side 1. A
    /// double is taken at a win chance of 0.25 or more, or, since &amp;&amp; binds first, when
    /// WhiteScore + Cube reaches Target and the chance is above 0.02.
    /// </summary>
    public static bool AcceptOffer(Match m)
    {
        if (m.Pending == null || m.Pending.From != 1)
            throw new InvalidOperationException("No player offer");

        if (m.Pending.Kind == OfferKind.Resignation)
            return m.Pending.Level >= MinimumLossLevel(m.Board, 1);

        double w = WinChance(m.Board, -1);
        return w >= .25 || m.WhiteScore + m.Cube >= m.Target && w > .02;
    }

    /// <summary>
    /// Returns the given dice unless profile.Unfair is set and gate is below 0.25. It then tries
    /// each roll, skipping doubles when doubleUsed, and keeps the one whose best bot turn scores
    /// highest. A strict &gt; keeps the earlier roll on ties. If Limit strikes before any roll
    /// finishes, the original dice return with Chosen false.
    /// </summary>
    public static BotRoll Roll(Board board, BotProfile profile, int first, int second, double gate, bool doubleUsed, CancellationToken cancel = default)
    {
        var bad = new BotRoll { First = first, Second = second };
        if (!profile.Unfair || gate >= .25)
            return bad;

        var search = new Search(cancel, 100_000, 650);
        double best = double.NegativeInfinity;
        try
        {
            foreach (var r in Rolls())
            {
                if (doubleUsed && r.A == r.B)
                    continue;
                var after = Turns(Rolled(board, -1, r.A, r.B), search).Max(c => Evaluate(c.Board, -1, profile));
                if (after > best)
                {
                    best = after;
                    bad = new BotRoll { First = r.A, Second = r.B, Chosen = true };
                }
            }
        }
        catch (Limit)
        {
        }

        return bad;
    }
}

public sealed class Offer
{
    public readonly OfferKind Kind;
    public readonly int From, Level, Chain;

    /// <summary>
    /// chain defaults to 0 when omitted.
    /// </summary>
    public Offer(OfferKind kind, int from, int level, int chain = 0)
    {
        Kind = kind;
        From = from;
        Level = level;
        Chain = chain;
    }
}

public sealed class RoundResult
{
    public readonly int Round, Winner, Level, Cube, Points, WhiteScore, BlackScore;
    public readonly bool DoubleDeclined;

    public RoundResult(int round, int winner, int level, int cube, int white, int black, bool declined)
    {
        Round = round;
        Winner = winner;
        Level = level;
        Cube = cube;
        // Level 2 with cube 4 scores 8 points.
        Points = level * cube;
        WhiteScore = white;
        BlackScore = black;
        DoubleDeclined = declined;
    }
}
