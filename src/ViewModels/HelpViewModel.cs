/*
 * Builds a constant, ordered list of seven help topics in the constructor and preselects the first
 * one. Each topic sets a title, a hex accent color, a one-line summary and a long body string. The
 * body strings use "\n" for line breaks, and their bullets and numbering are plain text. Nothing
 * is loaded from storage, and the list does not change after construction. HelpTopics is a
 * get-only ObservableCollection, so the same instance is kept for the object's lifetime.
 * SelectedTopic is a toolkit-generated observable property that starts on the first topic.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using DealOrNoDeal.Models;

namespace DealOrNoDeal.ViewModels;

/// <summary>
/// Built-in DJ / host instructions and feature guide.
/// </summary>
public partial class HelpViewModel : ObservableObject
{
    /// <summary>
    /// The initializer creates the collection once and the property has no setter, so the instance
    /// is never replaced. In the code shown, only the constructor adds items.
    /// </summary>
    public ObservableCollection<HelpTopic> HelpTopics { get; } = new();

    /// <summary>
    /// The toolkit generates a notifying SelectedTopic property from this field. It is nullable
    /// because nothing here stops a later assignment of null.
    /// </summary>
    [ObservableProperty]
    private HelpTopic? _selectedTopic;

    /// <summary>
    /// Topics are added in the same order as the "1." to "7." prefixes in their titles, so
    /// reordering these Add calls would show the numbers out of sequence. The body of topic 2 also
    /// refers to "Topic #7" by number, so renumbering would break that cross reference.
    /// </summary>
    public HelpViewModel()
    {
        HelpTopics.Add(new HelpTopic
        {
            Title = "1. Quick Start for DJs & Hosts",
            AccentColor = "#F59E0B",
            Summary = "Run a complete live Deal or No Deal game in under 60 seconds — with total control over PowerPoint.",
            Content = "1. Connect Your Audience Display:\n" +
                      "   • Click '📺 Audience Screen' in the top bar (or open the '📺 Monitors & Casting' tab) to project the 16:9 game board to any secondary monitor, projector, Chromecast, Miracast display, or Smart TV browser.\n\n" +
                      "2. Pick or Draw Your Contestant & Start a Game:\n" +
                      "   • Open '🎟\uFE0F Contestants' to enter applicant names manually or start the Phone Sign-Up Portal so guests scan a QR code on their phones, then click '🎲 SHUFFLE & DRAW WINNER' and '🚀 Send Winner to Game'!\n" +
                      "   • Select any saved dollar board (e.g., Classic $1M TV Show, Mulligan's Game - 26 cases ($1 - $1000), Venue Jackpot $1,000, Bar & Pub Night $100, or Quick 16-Case Blitz) in the '🎮 Game Host' tab.\n" +
                      "   • Enter or confirm the Contestant's Name (auto-capitalizes properly while preserving names like McAllister, DeShawn, and O'Neal) and click '🚀 New Game' — Audience Monitors & Smart TVs launch the Opening Screen Animation + theme music (with Contestant Name, Top Prize, and '🎙\uFE0F HOSTED BY ...') and hold it on screen until you click '▶ Release Opening Screen (Show Board)', which smoothly fades out both the Opening Screen and theme music onto the live Game Board!\n\n" +
                      "3. Run the Show & Take Winner Photos:\n" +
                      "   • Step 1: Click the Case the contestant picks as their Personal Case.\n" +
                      "   • Step 2: Click cases to open each round — each case plays a 4-second animated opening sequence and returns to the Game Board with that dollar badge highlighted in gold! Choose in Settings whether the badge auto-removes after X seconds (default 2.5s) OR stays lit until you remove it manually! (Optionally check '🎭 2-Step Suspense' to spotlight first, then click again or press REVEAL CASE.)\n" +
                      "   • Step 3: At the end of each round, the Banker phone rings right after the final case's dollar badge clears from the board. Review or edit the suggested offer and click '💰 SHOW OFFER ON SCREEN'.\n" +
                      "   • Step 4: Click '✅ DEAL' or '❌ NO DEAL' (hit '↩ Undo' anytime on a misclick!). When the game finishes, click '📸 Show Winner Photo Backdrop' (or '📸 Photo' on the TV Scene bar) to showcase the Winner's Name, Amount Won, and Host Name against the golden stage light-wall for photos!"
        });

        // Paragraphs in this body are bullets separated by "\n\n". Its last bullet points readers
        // to the seventh topic, added last in this constructor.
        HelpTopics.Add(new HelpTopic
        {
            Title = "2. DJ Control Advantages Over PowerPoint",
            AccentColor = "#10B981",
            Summary = "Built specifically for live hosts who need flexibility, drama, and zero mid-show panic.",
            Content = "• Classic Metallic OR Pub Oak Briefcase Styles & Full Broadcast Audio Suite: Choose between sleek brushed-chrome TV briefcases (default) and rustic pub-oak briefcases (charred oak staves, iron bands & brass latches — with briefcase carry handles on Audience Monitors & BrowserCast, compact handle-free tiles on your Host Console, and zero barrel wording outside Settings)! Includes authentic TV show music & SFX across every phase: 30s Opening Theme, 'Pick Your Case' cue on Opening Screen release, looping Game Background Tension Music ('🎵 BGM' toggleable anytime), Case Open SFX, Banker Phone Ring, Deal Accepted & Winner celebration music, No Deal sting, and crowd groan audio on big-money eliminations & the DJ Soundboard!\n\n" +
                      "• Host Peek Mode: Toggle '👁\uFE0F Host Peek' to secretly view every unopened case's dollar amount on your Host Console — NEVER revealed on the Audience Display!\n\n" +
                      "• Full Undo Stack: Accidentally clicked Case #12 instead of Case #21? Press '↩ Undo' to step cleanly backward without breaking the board.\n\n" +
                      "• Optional 2-Step Suspense & Auto/Manual Dollar-Badge Removal: Leave '🎭 2-Step Suspense' unchecked for instant 1-click case opening, or check it to spotlight 'OPENING CASE #14...' with a drumroll first. In Settings, choose whether opened dollar badges on the Prize Board auto-remove after X seconds (0.5s–15s) or stay lit in Manual mode until you click '✖ Remove Dollar Badge' (or click the highlighted dollar badge directly on your Prize Board)!\n\n" +
                      "• Banker Overrides, Minimum-Case Floor, Cents ($00.00) Precision, Previous Offers Strip & Mulligan's Algorithm: Banker offers calculate to exact dollars and cents ($00.00) and are strictly floored so no AI offer, -10% nudge, manual override, or Proveout offer can ever drop below the lowest case remaining on the board! Audience Monitors and Smart TV BrowserCast (/board) display a chronological 'Previous Banker Offers' strip (RD 1, RD 2, ...) across the Live Game Board, Banker Calling, Banker Offer, Proveout, and Final Result screens (highlighting the highest offer in gold, accepted DEAL offers in green, and Proveout WHAT IF offers in purple). Selecting 'Mulligan's Game - 26 cases ($1 - $1000)' automatically and exclusively locks the game to Mulligan's calibrated 9-round Banker Algorithm.\n\n" +
                      "• Venue Branding Suite (Logo, Name, Tagline & Brand Color): Configure your Venue Logo image (.png/.jpg/.webp), Venue Name, Venue Tagline/Sponsor line, and Brand Accent Color (including Irish/Pub Emerald) in Settings -> Venue Branding, or uncheck 'Enable Venue Branding' anytime for unbranded private events without deleting your saved venue assets.\n\n" +
                      "• Pre-Game Announcement Banner (Audience Monitors Only): Before a game starts (or anytime via the '🎬 Pre-Game' TV Scene button), Audience Monitors and Smart TVs display a themed welcome banner showcasing your Host Name(s), Venue Logo & Name, live Top Prize, Edition Badge, promo message, and (when Phone Sign-In is active) the scannable QR code & 1-2-3 phone login steps — never shown on the Host screen.\n\n" +
                      "• Toggleable TV Scene Switcher & Winner Photo Backdrop: Flip the TV between Auto, Pre-Game Banner, Contestant Draw, Live Board, Banker Ringing, Offer, Result, Photo Backdrop ('📸 Photo'), or Blackout. Clicking '⬛ Blackout ON' (or any active override) a second time immediately restores the previous screen!\n\n" +
                      "• Physical Case Support: Click '📄 Cheat Sheet' to copy the shuffled Case # → Dollar Value list, or swap two cases manually before play begins.\n\n" +
                      "• Proveout ('What If?') Mode & Dramatic Proveout Boost: After a contestant takes a DEAL, launch Proveout Mode to open remaining cases and display 'If you had said No Deal, your offer would have been $...' after each round — see Topic #7 for how the '🎭 Dramatic Proveout Boost' toggle works!"
        });

        // Each doubled backslash in a regular C# string literal produces one backslash, so the
        // text shows the path as Data\dealornodeal.db. The board sizes and prize examples here are
        // only text; nothing in this class checks them against real limits.
        HelpTopics.Add(new HelpTopic
        {
            Title = "3. Customizing & Saving Dollar Amounts",
            AccentColor = "#38BDF8",
            Summary = "Configure dollar boards once and reuse them across every venue night.",
            Content = "• Open the '💵 Prize Boards' tab to view, create, duplicate, or edit prize boards stored in SQLite (Data\\dealornodeal.db).\n\n" +
                      "• Adjustable Board Sizes: Add or remove slots in pairs from 6 up to 26 cases (12, 16, 20, and 26 are ideal for bars and events).\n\n" +
                      "• Non-Cash & Bar-Tab Prizes: Each slot supports both a numeric Dollar Amount (used by the Banker AI) and an optional Custom Label (e.g., 'Free Drink', 'Bar Tab', 'VIP Table').\n\n" +
                      "• One-Click Top-Prize Scaling: Enter a new top prize (e.g., $250 or $500) and click 'Scale Board' to proportionally scale every slot instantly.\n\n" +
                      "• Default Board Persistence: Click '⭐ Set as Default' so your preferred dollar amounts load automatically from game to game."
        });

        // The port number, URL form and button captions are plain text here. Nothing in this class
        // reads or sets them, so the text has to be edited by hand if those values change
        // elsewhere.
        HelpTopics.Add(new HelpTopic
        {
            Title = "4. Multi-Monitor & Wireless Casting",
            AccentColor = "#A78BFA",
            Summary = "Connect multiple HDMI monitors, Miracast TVs, Chromecasts, or any Smart TV browser.",
            Content = "• Multiple Local Monitors: Check one or more monitors in '📺 Monitors & Casting' and click 'Project to Selected'. Use '🔍 Identify Monitors' to flash Monitor 1 / 2 / 3 overlays on every screen.\n\n" +
                      "• Smart TV / Tablet BrowserCast: Start the built-in Web Cast Server (default port 8088, so it never conflicts with Lyracist on 8080). Scan the QR code or open http://<your-ip>:8088/board on any Smart TV, Fire TV, iPad, or second laptop browser for a crisp native fullscreen board!\n\n" +
                      "• Chromecast: Click '🔎 Scan Network' to discover Google Cast TVs on your Wi-Fi/LAN and cast the live board directly.\n\n" +
                      "• Miracast / Wireless HDMI: Click 'Open Windows Cast (Win+K)' to connect a Miracast receiver; once Windows extends to it, click 'Refresh Monitors' and project directly."
        });

        // The recovery file name, SQLite setting, 30-day cleanup and update behavior described
        // here are only text. This class does not enforce any of them.
        HelpTopics.Add(new HelpTopic
        {
            Title = "5. Saving, Resuming & Game History",
            AccentColor = "#EC4899",
            Summary = "Never lose a game mid-round and track every payout across your venue.",
            Content = "• Power-Failure & Crash Auto-Recovery: Every move is atomically flushed to disk (Data\\dealornodeal_recovery.json via FlushToDisk + SQLite PRAGMA synchronous=FULL). If power cuts out mid-game, relaunching Deal or No Deal automatically detects the interrupted game and offers a 1-click Restore right where you left off!\n\n" +
                      "• Auto-Save & Manual Save: Every move automatically checkpoints to SQLite (when Auto-Save is enabled), and you can click '💾 Save Game' anytime.\n\n" +
                      "• Resume Mid-Game: Open '🗂\uFE0F History & Saves', pick any In-Progress game, and click '▶ Resume / Load Game' to pick up on the exact round, cases, and offers where you left off.\n\n" +
                      "• Beat The Banker Stats, CSV Export & Automatic AI Telemetry (Data\\AiData): Review every completed game's contestant, payout, highest Banker offer, play-by-play log, and export everything to CSV for venue accounting. In addition, every game automatically writes live round-by-round telemetry JSON to Data\\AiData as play progresses so Banker AI offers can be calibrated over time (automatically cleaning up files older than 30 days or once read by AI).\n\n" +
                      "• Automatic Software Updates (updates.example): Deal or No Deal checks updates.example quietly on startup (failing silently if the venue has no internet) and lets you check anytime from Settings or the About tab. When a newer Package Version is published, you can view What's New and perform a 1-click SHA-256-verified silent upgrade while keeping all prize boards, saved games, and settings intact."
        });

        // The counts and ranges in this topic, such as 25 test names and 5 to 10 seconds, appear
        // only in text. Any change to the behavior they describe has to be copied into this string
        // by hand.
        HelpTopics.Add(new HelpTopic
        {
            Title = "6. Contestant Draw & Phone QR Sign-Ups",
            AccentColor = "#F97316",
            Summary = "Let guests enter from their phones or add names manually, then randomly draw tonight's player on the big screen.",
            Content = "• Host Entry, Bulk Paste & 25-Name Test Generator: Open the '🎟\uFE0F Contestants' tab to type applicant names one-by-one (press Enter), click '📋 Bulk' to paste a list of names, or click '🧪 Add 25 Test Names' to populate 25 realistic random names for testing. All entries persist in SQLite (Data\\dealornodeal.db).\n\n" +
                      "• Smartphone QR Sign-Up Portal (/apply): Click '📡 Start Phone Sign-Up Server' to generate a scannable QR code for http://<your-ip>:8088/apply. Guests on the venue Wi-Fi scan the code with their phone camera and submit their name straight into the draw pool! Duplicate submissions are filtered automatically, and you can uncheck '🔓 Accepting New Phone Entries Right Now' anytime before drawing.\n\n" +
                      "• 5–10 Second 'Computer Thinking' Audience Light Show: When ready, click '🎲 SHUFFLE & DRAW WINNER' — for a randomized 5–10 seconds, Audience Monitors and Smart TVs display flashing marquee chase lights, tumbling stage props, a 3-slot rolling name drum, bouncing 8-channel analyzer bars, and live RNG telemetry before locking onto a cryptographically random winner!\n\n" +
                      "• 1-Click Send to Game & Redraw: Click '🚀 Send Winner to Game & Open Host Console' to load the winner's name into the Host Console (marking them drawn so future rounds draw from the remaining players), or click '🔄 No-Show — Draw Again' if they stepped away."
        });

        // The worked example in the body checks out against its own caps: $90 and $750 average
        // $420, and 90% of $420 is $378. 95% of $750 is $712.50, so the lower cap of $378 applies,
        // and a ~$370 boosted offer stays under it.
        HelpTopics.Add(new HelpTopic
        {
            Title = "7. Proveout Mode & 'Dramatic Proveout Boost'",
            AccentColor = "#F43F5E",
            Summary = "What the '🎭 Dramatic Proveout Boost' Settings toggle actually accomplishes — and why live TV hosts love it.",
            Content = "1. How Proveout ('What If?') Mode Works:\n" +
                      "   • Once a contestant accepts '✅ DEAL!', their real payout is 100% locked in — nothing opened afterward changes what the venue pays.\n" +
                      "   • Clicking '🎬 Start Proveout Mode (What If?)' lets you play out the remaining cases round-by-round to show the crowd 'If you had said No Deal, your offer would have been $...' before revealing what was inside the player's personal case.\n\n" +
                      "2. What '🎭 Dramatic Proveout Boost' Accomplishes When Checked (ON):\n" +
                      "   • Zero Cost to the Venue ($0.00 Risk): Real pre-Deal Banker offers are NEVER touched by this setting. It applies strictly to hypothetical 'What If?' offers AFTER a Deal has already been accepted.\n" +
                      "   • Bigger Crowd Reactions & Hype for the Next Game (When Big Money Survives): If at least one major prize (>= 50% of Top Prize — e.g., $500, $750, or $1,000 on a $1,000 board) is still unopened during Proveout, the hypothetical 'What If?' offer is nudged +18% to +25% higher. Flashing a juiced offer on the TVs gets the whole bar gasping and laughing ('OHHH, LOOK WHAT YOU LEFT ON THE TABLE!') AND excites patrons watching from the barstools to play harder in the next game!\n" +
                      "   • Built-In Believability Guardrail (90% of Average Cap): A boosted 'What If?' offer is strictly capped at 90% of the remaining cases' mathematical average (Expected Value) and 95% of the highest remaining case. For example, if $90 and $750 remain (average $420), a normal ~$305 offer boosts to a dramatic yet 100% mathematically believable ~$370 — so sharp players doing mental math will never suspect it was nudged.\n" +
                      "   • Honest Celebration When Big Money Gets Eliminated: If the big prizes (< 50% of Top Prize left) have been knocked out, ZERO boost is applied — giving the player an honest low 'What If?' offer and a big 'YOU BEAT THE BANKER!' celebration.\n\n" +
                      "3. What Happens When Unchecked (OFF):\n" +
                      "   • Unchecking '🎭 Dramatic Proveout Boost' in Settings disables the post-Deal showmanship bump so Proveout 'What If?' offers use the exact same unboosted Banker formula as live rounds.\n" +
                      "   • Note: In both modes, Data\\AiData marks Proveout rounds separately ('WHAT IF') so Proveout theatrics never skew real Banker AI calibration."
        });

        // Index 0 is the Quick Start topic added first. The collection is empty apart from the Add
        // calls above, so removing them would make this indexer throw.
        SelectedTopic = HelpTopics[0];
    }
}
