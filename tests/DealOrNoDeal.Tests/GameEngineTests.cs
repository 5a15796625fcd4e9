/*
 * Exercises the deal game engine through whole games: dealing a preset board, picking the
 * contestant case, opening each round's cases, the banker call and offer, deal or no deal, the
 * final-two keep or swap, and proveout after a deal. Most tests start from the TestGame helper's
 * 16-case board, where case N holds a fixed amount ($1 in #1 up to $500 in #16). Each engine
 * action returns true only in the phase that allows it and otherwise returns false and leaves
 * state as it was. The remaining tests cover suspense staging, host swaps, undo, the cheat sheet
 * text and the static banker calculation.
 */
using DealOrNoDeal.Models;
using DealOrNoDeal.Services;
using Xunit;

namespace DealOrNoDeal.Tests;

public class GameEngineTests
{
    [Fact]
    public void NewGameOnABuiltInBoardDealsEveryPrizeOnceAndWaitsForTheCasePick()
    {
        // A fresh engine is Idle and has no cases, so any case interaction is refused.
        var engine = new DealGameEngine();
        Assert.Equal(GamePhase.Idle, engine.Phase);
        Assert.False(engine.InteractWithCase(1, false));

        var preset = PrizeBoardPreset.CreateBuiltInPresets()[0];
        // The contestant name is title-cased, including the part after the apostrophe. The
        // whitespace-only and empty name arguments leave the host at "Guest DJ", as checked below.
        engine.StartNewGame(preset, "jane o'neal", " ", "", BankerPersonality.Generous);

        Assert.Equal(GamePhase.SelectContestantCase, engine.Phase);
        Assert.Equal(GameOutcome.InProgress, engine.Outcome);
        Assert.Equal(Enumerable.Range(1, 26), engine.Cases.Select(c => c.CaseNumber));
        // Sorting both sides compares the amounts as a multiset, so each prize must be dealt
        // exactly once while any shuffle of cases is allowed.
        Assert.Equal(preset.Slots.Select(s => s.Amount).Order(), engine.Cases.Select(c => c.Amount).Order());
        // The lower 13 prizes ($0.01 to $750) are the low tier.
        Assert.All(engine.Cases, c => Assert.Equal(c.Amount <= 750m ? PrizeTier.Low : PrizeTier.High, c.Tier));
        Assert.Equal("Jane O'Neal", engine.ContestantName);
        Assert.Equal("Guest DJ", engine.HostName);
        Assert.Equal(BankerPersonality.Generous, engine.BankerPersonality);
        // Before any case is opened, the expected value is the plain mean of every prize, rounded
        // to cents.
        Assert.Equal(Math.Round(preset.Slots.Average(s => s.Amount), 2), engine.CurrentExpectedValue);

        // A board under 4 prizes is refused and the game in hand stays.
        var tiny = new PrizeBoardPreset { Name = "Tiny", Slots = preset.Slots.Take(3).ToList() };
        // A three-slot board fails validation before any state changes, so the 26 cases already
        // dealt stay in place.
        Assert.Throws<ArgumentException>(() => engine.StartNewGame(tiny, "x", "", ""));
        Assert.Equal(26, engine.Cases.Count);
    }

    [Fact]
    public void PickingACaseMakesItTheContestantsAndStartsRoundOne()
    {
        var engine = TestGame.Start();

        // The board has only 16 cases, so case 17 is out of range and the phase stays at
        // SelectContestantCase.
        Assert.False(engine.InteractWithCase(17, false));
        Assert.True(engine.InteractWithCase(16, false));

        Assert.Equal(16, engine.ContestantCaseNumber);
        Assert.Equal(16, Assert.Single(engine.Cases, c => c.IsContestantCase).CaseNumber);
        Assert.Equal(GamePhase.OpenCases, engine.Phase);
        Assert.Equal(1, engine.CurrentRound);
        // Round one of the schedule needs four cases opened before the banker calls.
        Assert.Equal(4, engine.CasesRemainingToOpenThisRound);
        // Once the contestant case is chosen, it can't be picked again or opened during normal
        // play, and no case has been opened yet.
        Assert.False(engine.SelectContestantCase(3));
        Assert.False(engine.InteractWithCase(16, false));
        Assert.Equal(0, engine.OpenedCasesCount);
    }

    [Fact]
    public void OpeningTheRoundsCasesCallsTheBanker()
    {
        var engine = TestGame.Start();
        engine.SelectContestantCase(16);
        var revealed = new List<int>();
        // CaseOpened fires once per reveal, so the list records the order in which cases were
        // revealed.
        engine.CaseOpened += (_, args) => revealed.Add(args.CaseNumber);

        for (int n = 1; n <= 3; n++)
        {
            Assert.True(engine.InteractWithCase(n, false));
            Assert.Equal(GamePhase.OpenCases, engine.Phase);
        }
        // A case that is already open is refused and does not count toward the round.
        Assert.False(engine.InteractWithCase(1, false));
        // The fourth open uses up the round's quota, so the phase moves to BankerCalling instead
        // of staying in OpenCases.
        Assert.True(engine.InteractWithCase(4, false));

        Assert.Equal(GamePhase.BankerCalling, engine.Phase);
        Assert.Equal(new[] { 1, 2, 3, 4 }, revealed);
        Assert.Equal(0, engine.CasesRemainingToOpenThisRound);
        Assert.Equal(10m, engine.LastRevealedAmount);
        Assert.All(engine.Cases.Take(4), c => Assert.Equal(1, c.OpenedInRound));
        // The expected value now averages only the unopened cases #5 to #16, the contestant's case
        // included.
        Assert.Equal(Math.Round(engine.Cases.Skip(4).Average(c => c.Amount), 2), engine.CurrentExpectedValue);
        Assert.NotNull(engine.SuggestedBankerOffer);
    }

    [Fact]
    public void BankerOfferIsSuggestedThenOverriddenButNeverBelowTheLowestCase()
    {
        var engine = TestGame.AtBankerCall();
        // AtBankerCall leaves the engine in BankerCalling after round one, with a suggestion
        // already computed.
        decimal suggested = engine.SuggestedBankerOffer!.Value;

        // With no argument, the suggested amount is presented unchanged.
        Assert.True(engine.PresentBankerOffer());
        Assert.Equal(GamePhase.BankerOffer, engine.Phase);
        Assert.Equal(suggested, engine.CurrentBankerOffer);

        // Presenting again while an offer is showing replaces the amount and trims the message but
        // adds no second record, as the single history entry below shows.
        Assert.True(engine.PresentBankerOffer(123.45m, "  Take it  "));
        Assert.Equal(123.45m, engine.CurrentBankerOffer);
        Assert.Equal("Take it", engine.CurrentBankerMessage);

        // $1-$10 are gone, so $20 is the lowest case left.
        Assert.True(engine.PresentBankerOffer(1m));
        Assert.Equal(20m, engine.CurrentBankerOffer);

        var record = Assert.Single(engine.OfferHistory);
        // The record keeps the engine's suggestion apart from the last amount actually shown, and
        // the decision stays "Pending" until the contestant answers.
        Assert.Equal(("Pending", suggested, 20m), (record.Decision, record.SuggestedAmount, record.ActualAmount));
    }

    [Fact]
    public void DealPaysTheOfferAndEndsTheGame()
    {
        var engine = TestGame.AtBankerCall();
        engine.PresentBankerOffer(150m);

        Assert.True(engine.AcceptDeal());

        Assert.Equal(GamePhase.GameOver, engine.Phase);
        Assert.Equal(GameOutcome.DealAccepted, engine.Outcome);
        // Both the payout and the accepted amount take the presented $150, not the suggestion.
        Assert.Equal(150m, engine.FinalPayout);
        Assert.Equal(150m, engine.AcceptedDealAmount);
        Assert.Equal("DEAL", Assert.Single(engine.OfferHistory).Decision);
        // After the game is over a second deal is refused.
        Assert.False(engine.AcceptDeal());
    }

    /// <summary>
    /// Rejecting every offer on the 16-case board opens 4+3+2+1+1+1+1+1 = 14 cases, which leaves
    /// the contestant's #16 ($500) and one other case, #15 ($400). With swap allowed, the engine
    /// stops for the keep-or-swap choice. Without it, the last no deal ends the game on the kept
    /// case.
    /// </summary>
    [Theory]
    [InlineData(true, false, GameOutcome.NoDealKeptCase, 500)]
    [InlineData(true, true, GameOutcome.NoDealSwappedCase, 400)]
    [InlineData(false, false, GameOutcome.NoDealKeptCase, 500)]
    public void NoDealToTheFinalTwoEndsWithKeepOrSwap(bool allowSwap, bool swap, GameOutcome outcome, decimal payout)
    {
        var engine = TestGame.Start();
        engine.SelectContestantCase(16);
        // The loop repeats while a rejection returns the game to OpenCases. It exits once
        // rejection leads to FinalTwoDecision or GameOver.
        do
        {
            TestGame.OpenRound(engine);
            Assert.Equal(GamePhase.BankerCalling, engine.Phase);
            Assert.True(engine.PresentBankerOffer());
            Assert.True(engine.RejectDeal(allowSwap));
        }
        while (engine.Phase == GamePhase.OpenCases);

        // One offer per round of the 4, 3, 2, 1, 1, 1, 1, 1 schedule.
        Assert.Equal(8, engine.OfferHistory.Count);
        Assert.All(engine.OfferHistory, o => Assert.Equal("NO DEAL", o.Decision));
        if (allowSwap)
        {
            Assert.Equal(GamePhase.FinalTwoDecision, engine.Phase);
            Assert.Equal(15, engine.FinalOtherCase!.CaseNumber);
            Assert.True(engine.ResolveFinalTwo(swap));
        }

        Assert.Equal(GamePhase.GameOver, engine.Phase);
        Assert.Equal(outcome, engine.Outcome);
        Assert.Equal(payout, engine.FinalPayout);
        Assert.Equal(swap, engine.SwappedFinalCase);
        // Resolving the game opens both finalists, so no case is left closed.
        Assert.Equal(0, engine.UnopenedCasesCount);
    }

    [Fact]
    public void ProveoutAfterADealShowsWhatIfOffersAndKeepsThePayout()
    {
        var engine = TestGame.AtBankerCall();
        engine.PresentBankerOffer(150m);
        engine.AcceptDeal();

        // Proveout continues the board after the deal to show what would have happened. It resumes
        // at round 2, which needs 3 cases opened.
        Assert.True(engine.StartProveout());
        Assert.Equal(GamePhase.Proveout, engine.Phase);
        Assert.Equal((2, 3), (engine.CurrentRound, engine.CasesRemainingToOpenThisRound));
        // The contestant case stays closed during proveout.
        Assert.False(engine.InteractWithCase(16, false));
        // Suspense mode does not stage in Proveout: each case opens at once.
        for (int n = 5; n <= 7; n++)
        {
            // In normal play the true flag would stage the case, but here each tap opens it.
            Assert.True(engine.InteractWithCase(n, true));
        }

        Assert.Equal(GamePhase.ProveoutOffer, engine.Phase);
        // Only one hypothetical offer is added, with the decision "WHAT IF", next to the earlier
        // DEAL record.
        var whatIf = Assert.Single(engine.OfferHistory, o => o.Decision == "WHAT IF");
        var remaining = engine.Cases.Where(c => !c.IsOpened).Select(c => c.Amount).ToList();
        // The offer is recomputed with the static calculator from the engine's own state: 16
        // cases, round 2, and the engine's last reveal, wildcard multiplier and round-start
        // expected value.
        BankerCalculationResult Calc(bool boost) => BankerEngine.CalculateOffer(remaining, 16, 2, BankerPersonality.Classic,
            engine.LastRevealedAmount, 500m, engine.WildcardMultiplier, engine.RoundStartExpectedValue, boost);
        // Proveout offers are computed with the boost flag on, so they come out above the plain
        // figure for the same board.
        Assert.Equal(Calc(boost: true).SuggestedOffer, whatIf.ActualAmount);
        Assert.True(whatIf.ActualAmount > Calc(boost: false).SuggestedOffer);

        // Overriding the what-if amount edits the existing record in place, so the history still
        // holds two entries.
        Assert.True(engine.ShowProveoutOfferNow(300m));
        Assert.Equal(300m, whatIf.ActualAmount);
        Assert.Equal(2, engine.OfferHistory.Count);

        // Revealing the contestant case ends proveout, and the outcome and payout stay those of
        // the $150 deal.
        Assert.True(engine.RevealContestantCaseNow());
        Assert.Equal(GamePhase.GameOver, engine.Phase);
        Assert.True(engine.ContestantCase!.IsOpened);
        Assert.Equal((GameOutcome.DealAccepted, (decimal?)150m), (engine.Outcome, engine.FinalPayout));
    }

    [Fact]
    public void SuspenseStagesACaseUntilItIsRevealedOrCancelled()
    {
        var engine = TestGame.Start();
        engine.SelectContestantCase(16);

        // In suspense mode the first tap only stages the case, so nothing is opened yet.
        Assert.True(engine.InteractWithCase(1, true));
        Assert.Equal((GamePhase.CaseStaged, (int?)1), (engine.Phase, engine.StagedCaseNumber));
        Assert.Equal(0, engine.OpenedCasesCount);

        Assert.True(engine.CancelStagedCase());
        Assert.Equal((GamePhase.OpenCases, (int?)null), (engine.Phase, engine.StagedCaseNumber));
        // With nothing staged, reveal is refused and the open count stays at zero.
        Assert.False(engine.RevealStagedCase());
        Assert.Equal(0, engine.OpenedCasesCount);

        // Tapping another case restages; tapping the staged case reveals it.
        engine.InteractWithCase(1, true);
        // Tapping a different case moves the stage from #1 to #2 without opening either one.
        Assert.True(engine.InteractWithCase(2, true));
        Assert.Equal(2, engine.StagedCaseNumber);
        Assert.True(engine.InteractWithCase(2, true));
        Assert.Equal(new[] { 2 }, engine.Cases.Where(c => c.IsOpened).Select(c => c.CaseNumber));
        Assert.Equal((GamePhase.OpenCases, (int?)null), (engine.Phase, engine.StagedCaseNumber));

        engine.InteractWithCase(3, true);
        Assert.True(engine.RevealStagedCase());
        // Cases are kept in number order, so index 2 is case #3.
        Assert.True(engine.Cases[2].IsOpened);
    }

    [Fact]
    public void HostCanSwapCaseValuesOnlyBeforeTheCasePick()
    {
        var engine = TestGame.Start();

        // Swapping exchanges both amount and tier, so #1 takes the $500 high prize and #16 takes
        // the $1 low prize.
        Assert.True(engine.SwapCaseAssignmentsBeforeStart(1, 16));
        Assert.Equal((500m, PrizeTier.High), (engine.Cases[0].Amount, engine.Cases[0].Tier));
        Assert.Equal((1m, PrizeTier.Low), (engine.Cases[15].Amount, engine.Cases[15].Tier));
        // Swapping a case with itself, or with a number that isn't on the board, is refused.
        Assert.False(engine.SwapCaseAssignmentsBeforeStart(2, 2));
        Assert.False(engine.SwapCaseAssignmentsBeforeStart(2, 99));

        engine.SelectContestantCase(5);
        // After the pick the host can no longer swap, and the earlier swap stays in place.
        Assert.False(engine.SwapCaseAssignmentsBeforeStart(1, 16));
        Assert.Equal(500m, engine.Cases[0].Amount);
    }

    [Fact]
    public void UndoStepsBackOneActionAtATime()
    {
        var engine = TestGame.Start();
        // Right after the deal there is nothing to undo.
        Assert.False(engine.Undo());
        engine.SelectContestantCase(16);
        engine.InteractWithCase(1, false);
        engine.InteractWithCase(2, false);

        // Undo reverts only the second open: the count to open goes back from 2 to 3, and the last
        // reveal becomes case #1's $1 again.
        Assert.True(engine.Undo());
        Assert.Equal(new[] { 1 }, engine.Cases.Where(c => c.IsOpened).Select(c => c.CaseNumber));
        Assert.Equal((3, (decimal?)1m), (engine.CasesRemainingToOpenThisRound, engine.LastRevealedAmount));
        Assert.Equal(Math.Round(engine.Cases.Skip(1).Average(c => c.Amount), 2), engine.CurrentExpectedValue);

        // The next two undos reopen case #1 and then clear the contestant pick, which empties the
        // undo history.
        Assert.True(engine.Undo());
        Assert.True(engine.Undo());
        Assert.Equal(GamePhase.SelectContestantCase, engine.Phase);
        Assert.Null(engine.ContestantCaseNumber);
        Assert.DoesNotContain(engine.Cases, c => c.IsContestantCase || c.IsOpened);
        Assert.False(engine.CanUndo);
    }

    [Fact]
    public void CheatSheetListsEveryCaseInOrderWithItsValueAndTags()
    {
        var engine = TestGame.Start();
        engine.SelectContestantCase(16);
        engine.InteractWithCase(1, false);

        // TrimEntries removes trailing spaces and carriage returns, so whole lines can be compared
        // exactly.
        var lines = engine.GenerateCaseCheatSheet().Split('\n', StringSplitOptions.TrimEntries);
        var caseLines = lines.Where(l => l.StartsWith("Case #")).ToList();

        Assert.Contains("Quick 16-Case Blitz", lines[0]);
        Assert.Contains("Jane Doe", lines[1]);
        Assert.Equal(16, caseLines.Count);
        // Case numbers are right-aligned to two places. A tagged line pads the amount to 24
        // characters before its tag, while an untagged line ends right after the amount.
        Assert.Equal("Case # 1:  " + "$1".PadRight(24) + " [OPENED]", caseLines[0]);
        Assert.Equal("Case # 2:  $2", caseLines[1]);
        Assert.Equal("Case #16:  " + "$500".PadRight(24) + " [CONTESTANT CASE]", caseLines[15]);
    }

    [Fact]
    public void ActionsOutOfTurnAreRefused()
    {
        var engine = TestGame.Start();
        // Before the pick every later-phase action fails, the phase is unchanged and nothing is
        // recorded for undo.
        Assert.False(engine.PresentBankerOffer());
        Assert.False(engine.AcceptDeal());
        Assert.False(engine.RejectDeal());
        Assert.False(engine.ResolveFinalTwo(true));
        Assert.False(engine.CancelStagedCase());
        Assert.False(engine.StartProveout());
        Assert.False(engine.ShowProveoutOfferNow());
        Assert.False(engine.ContinueProveout());
        Assert.False(engine.RevealContestantCaseNow());
        Assert.False(engine.TriggerBankerCallNow());
        Assert.Equal(GamePhase.SelectContestantCase, engine.Phase);
        Assert.False(engine.CanUndo);
    }

    [Fact]
    public void BankerOffersFollowThePersonalityAndNeverDropBelowTheLowestCase()
    {
        // The six prizes average $276, and the lowest is $1.
        decimal[] board = { 1, 5, 50, 100, 500, 1000 };
        decimal Offer(BankerPersonality p, double? wildcard = null) =>
            BankerEngine.CalculateOffer(board, 16, 3, p, wildcardMultiplier: wildcard).SuggestedOffer;

        decimal classic = Offer(BankerPersonality.Classic);
        Assert.True(Offer(BankerPersonality.Stingy) < classic);
        Assert.True(classic < Offer(BankerPersonality.Generous));
        // Wildcard with a 0.84 multiplier gives exactly the Stingy offer.
        Assert.Equal(Offer(BankerPersonality.Stingy), Offer(BankerPersonality.Wildcard, 0.84));
        var mulligan = BankerEngine.CalculateOffer(board, 16, 3, BankerPersonality.Mulligan);
        // A Mulligan offer never falls below the $1 lowest case and never rises above 80% of the
        // expected value.
        Assert.InRange(mulligan.SuggestedOffer, 1m, mulligan.ExpectedValue * 0.80m);

        // Early in a tight board every personality's fraction falls under the lowest case.
        foreach (var p in Enum.GetValues<BankerPersonality>())
        {
            // These three prizes average $100, so any offer under $90 is lifted to $90, even for
            // Wildcard with a 1.18 multiplier.
            Assert.Equal(90m, BankerEngine.CalculateOffer(new[] { 90m, 100m, 110m }, 3, 1, p, wildcardMultiplier: 1.18).SuggestedOffer);
        }
        // An empty board gives a zero offer rather than an error.
        Assert.Equal(0m, BankerEngine.CalculateOffer(Array.Empty<decimal>(), 16, 1, BankerPersonality.Classic).SuggestedOffer);
    }

    [Fact]
    public void MulliganBoardsLockTheBankerAndOtherBoardsRefuseIt()
    {
        var presets = PrizeBoardPreset.CreateBuiltInPresets();
        var engine = new DealGameEngine();

        // Preset 1 is a Mulligan board. It forces the Mulligan personality whatever was requested,
        // and the setter can't change it.
        engine.StartNewGame(presets[1], "a", "", "", BankerPersonality.Generous);
        Assert.True(engine.IsMulliganAlgorithmLocked);
        engine.BankerPersonality = BankerPersonality.Stingy;
        Assert.Equal(BankerPersonality.Mulligan, engine.BankerPersonality);
        engine.SelectContestantCase(26);
        TestGame.OpenRound(engine);
        var remaining = engine.Cases.Where(c => !c.IsOpened).Select(c => c.Amount).ToList();
        var mulligan = BankerEngine.CalculateOffer(remaining, 26, 1, BankerPersonality.Mulligan,
            previousRoundExpectedValue: engine.RoundStartExpectedValue);
        // The engine's round-one suggestion equals the static Mulligan result for the same
        // remaining cases and round-start expected value.
        Assert.Equal(mulligan.SuggestedOffer, engine.SuggestedBankerOffer);

        // On a board that isn't Mulligan, a requested Mulligan personality falls back to Classic,
        // and the setter works again.
        engine.StartNewGame(presets[0], "a", "", "", BankerPersonality.Mulligan);
        Assert.False(engine.IsMulliganAlgorithmLocked);
        Assert.Equal(BankerPersonality.Classic, engine.BankerPersonality);
        engine.BankerPersonality = BankerPersonality.Stingy;
        Assert.Equal(BankerPersonality.Stingy, engine.BankerPersonality);
    }
}
