namespace DealOrNoDeal.Models;

/// <summary>Where a game stands. Idle is the state before any game has been started.</summary>
public enum GamePhase
{
    Idle = 0,
    Ready = Idle,
    NotStarted = Idle,
    SelectContestantCase = 1,
    CaseSelection = SelectContestantCase,
    PlacingCase = SelectContestantCase,
    OpenCases = 2,
    OpeningCases = OpenCases,
    EliminatingCases = OpenCases,
    CaseStaged = 3,
    BankerCalling = 4,
    BankerOffer = 5,
    BankerOfferReady = BankerOffer,
    FinalTwoDecision = 6,
    Proveout = 7,
    ProveoutOffer = 8,
    GameOver = 9,
    Finished = GameOver
}

/// <summary>Stored as an integer: 0 is in progress, 1 to 3 are completed games.</summary>
public enum GameOutcome
{
    InProgress = 0,
    None = InProgress,
    DealAccepted = 1,
    NoDealKeptCase = 2,
    NoDealSwappedCase = 3,
    Abandoned = 4
}

public enum PrizeTier
{
    Low,
    High
}

/// <summary>0 to 3 are the personas the host can pick; Mulligan is set only by the TV show boards.</summary>
public enum BankerPersonality
{
    Classic = 0,
    Normal = Classic,
    Generous = 1,
    Stingy = 2,
    Wildcard = 3,
    Mulligan = 4
}

public enum CaseVisualStyle
{
    ClassicMetallic = 0,
    BourbonBarrel = 1
}

public enum BadgeRemovalMode
{
    Automatic = 0,
    ManualByHost = 1,
    HostManual = ManualByHost
}

/// <summary>Member names are sent to the browser board as strings.</summary>
public enum AudienceSceneMode
{
    Auto,
    TitleScreen,
    ContestantDraw,
    GameBoard,
    BankerCalling,
    BankerOffer,
    ProveoutOffer,
    FinalResult,
    PhotoBackdrop,
    Blackout
}
