/*
 * Declares the cues that the game and the contestant draw fire, with separate switches for effects
 * and background music and one shared volume. The draw only uses the drumroll when a spin starts
 * and the grand-winner cue when it lands.
 */
using DealOrNoDeal.Models;

namespace DealOrNoDeal.Services;

/// <summary>The show's music and sound effects.</summary>
public interface IDealSoundService
{
    bool IsEnabled { get; set; }
    bool IsBgmEnabled { get; set; }
    double Volume { get; set; }
    void PlayCaseSelect();
    void PlayCaseLatch();
    void PlaySuspenseDrumroll();
    void PlayLowReveal();
    void PlayHighReveal();
    void PlayTopPrizeEliminated();
    void PlayBankerRing();
    void PlayOfferReveal();
    void PlayDealAccepted();
    void PlayNoDeal();
    void PlayGrandWinner();
    void PlayOpeningIntro();
    void StopOpeningIntro();
    void FadeOutOpeningIntro(int durationMs = 1150);
    void PlayChooseCase();
    void SyncGameAudioState(GamePhase phase, AudienceSceneMode effectiveScene, bool isOpeningIntroVisible);
    void StopAll();
}
