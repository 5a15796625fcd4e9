/*
 * Drives the audience-facing display window. It hooks the view model's events whenever the
 * DataContext changes. It plays code-built WPF animation sequences for an opening intro, a photo
 * backdrop and a briefcase reveal, and it can render itself to a bitmap for capture. The view
 * model's events may arrive off the UI thread, so each handler hands its work to the window's
 * Dispatcher before touching elements. Each sequence first removes the animations its previous run
 * left holding, then resets local values, then starts timelines whose BeginTime offsets all count
 * from that one call. Closing the window unhooks the view model and stops all three sequences,
 * including their endlessly repeating zooms.
 */
using System;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using DealOrNoDeal.Services;
using DealOrNoDeal.ViewModels;

namespace DealOrNoDeal.Views
{
    /// <summary>
    /// Window shown on the audience display. F11 or the toolbar
    /// button toggles fullscreen; it also has minimize and close
    /// buttons.
    /// </summary>
    public partial class AudienceWindow : Window, Selvavel.Shared.ICaptureSource
    {
        /// <summary>
        /// Device name of the monitor the window was opened on.
        /// Empty when it was not set by the caller.
        /// </summary>
        public string MonitorDeviceName { get; set; } = string.Empty;

        /// <summary>
        /// The view model whose events are currently hooked, or null. It is kept so that the same
        /// instance can be unhooked later, because the DataContext change handler never reads
        /// e.OldValue.
        /// </summary>
        private AudienceDisplayViewModel? _subscribedVm;

        public AudienceWindow()
        {
            InitializeComponent();

            // Watch our DataContext so we can hook into the VM's
            // spotlight-ceremony events when it's assigned.
            DataContextChanged += OnDataContextChanged;
            // The view model's event delegates reference this window. Without unhooking on close,
            // a longer-lived view model would keep the closed window reachable and keep calling
            // its animation code.
            Closed += OnWindowClosed;
        }

        private void OnDataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            // Unhooking the previous view model first means a new DataContext assignment never
            // stacks duplicate handlers, even when it is the same instance. Duplicate handlers
            // would start each sequence twice per event.
            if (_subscribedVm != null)
            {
                _subscribedVm.CaseRevealStarted -= OnCaseRevealStarted;
                _subscribedVm.CaseRevealCancelled -= OnCaseRevealCancelled;
                _subscribedVm.OpeningIntroStarted -= OnOpeningIntroStarted;
                _subscribedVm.OpeningIntroFadeOutStarted -= OnOpeningIntroFadeOutStarted;
                _subscribedVm.OpeningIntroCancelled -= OnOpeningIntroCancelled;
                _subscribedVm.PhotoBackdropActivated -= OnPhotoBackdropActivated;
                _subscribedVm = null;
            }

            // A DataContext that is not an AudienceDisplayViewModel, including null, leaves the
            // window with no subscriptions and the field null.
            if (e.NewValue is AudienceDisplayViewModel newVm)
            {
                _subscribedVm = newVm;
                _subscribedVm.CaseRevealStarted += OnCaseRevealStarted;
                _subscribedVm.CaseRevealCancelled += OnCaseRevealCancelled;
                _subscribedVm.OpeningIntroStarted += OnOpeningIntroStarted;
                _subscribedVm.OpeningIntroFadeOutStarted += OnOpeningIntroFadeOutStarted;
                _subscribedVm.OpeningIntroCancelled += OnOpeningIntroCancelled;
                _subscribedVm.PhotoBackdropActivated += OnPhotoBackdropActivated;
            }
        }

        private void OnWindowClosed(object? sender, System.EventArgs e)
        {
            if (_subscribedVm != null)
            {
                _subscribedVm.CaseRevealStarted -= OnCaseRevealStarted;
                _subscribedVm.CaseRevealCancelled -= OnCaseRevealCancelled;
                _subscribedVm.OpeningIntroStarted -= OnOpeningIntroStarted;
                _subscribedVm.OpeningIntroFadeOutStarted -= OnOpeningIntroFadeOutStarted;
                _subscribedVm.OpeningIntroCancelled -= OnOpeningIntroCancelled;
                _subscribedVm.PhotoBackdropActivated -= OnPhotoBackdropActivated;
                _subscribedVm = null;
            }
            // Clearing removes the held timelines and the RepeatBehavior.Forever timelines, so the
            // zoom and pulse loops stop ticking once the window is closed.
            ClearAllRevealAnimations();
            ClearOpeningIntroAnimations();
            ClearPhotoBackdropAnimations();
        }

        private void OnOpeningIntroStarted(object? sender, System.EventArgs e)
        {
            // If the event is raised from another thread, InvokeAsync queues the play on the UI
            // thread without blocking the caller. The animation then starts slightly after the
            // event rather than inside it.
            if (!Dispatcher.CheckAccess())
            {
                Dispatcher.InvokeAsync(PlayOpeningIntroAnimation);
                return;
            }

            PlayOpeningIntroAnimation();
        }

        private void OnOpeningIntroFadeOutStarted(object? sender, int fadeDurationMs)
        {
            if (!Dispatcher.CheckAccess())
            {
                // The lambda captures fadeDurationMs, so the queued call uses the duration carried
                // by this particular event.
                Dispatcher.InvokeAsync(() => PlayOpeningIntroFadeOutAnimation(fadeDurationMs));
                return;
            }

            PlayOpeningIntroFadeOutAnimation(fadeDurationMs);
        }

        private void PlayOpeningIntroFadeOutAnimation(int fadeDurationMs)
        {
            // Converts milliseconds to seconds with a floor of 0.15s. For example, 600 ms gives
            // 0.6s, while 50 ms, 0 or a negative value all give 0.15s, so the fade is never
            // instant.
            double durationSec = System.Math.Max(0.15, fadeDurationMs / 1000.0);
            var fadeEase = new CubicEase { EasingMode = EasingMode.EaseInOut };
            // From reads the overlay's current opacity, including any running animation's value,
            // so a fade started mid-intro continues from what is on screen. HoldEnd keeps the
            // overlay at 0 until ClearOpeningIntroAnimations removes the animation.
            var fadeOut = new DoubleAnimation(OpeningIntroOverlay.Opacity, 0, TimeSpan.FromSeconds(durationSec))
            {
                EasingFunction = fadeEase,
                FillBehavior = FillBehavior.HoldEnd,
            };
            // Only the overlay's opacity is replaced. The background zoom, logo breathing and
            // pulse loops beneath it keep running while it fades.
            OpeningIntroOverlay.BeginAnimation(UIElement.OpacityProperty, fadeOut, HandoffBehavior.SnapshotAndReplace);
        }

        private void OnOpeningIntroCancelled(object? sender, System.EventArgs e)
        {
            if (!Dispatcher.CheckAccess())
            {
                Dispatcher.InvokeAsync(ClearOpeningIntroAnimations);
                return;
            }

            ClearOpeningIntroAnimations();
        }

        private void ClearOpeningIntroAnimations()
        {
            // Passing null removes every animation on the property, so it falls back to its base
            // value. PlayOpeningIntroAnimation then sets those base values explicitly.
            OpeningIntroOverlay.BeginAnimation(UIElement.OpacityProperty, null);

            OpeningBgScale.BeginAnimation(ScaleTransform.ScaleXProperty, null);
            OpeningBgScale.BeginAnimation(ScaleTransform.ScaleYProperty, null);

            OpeningPulseFlash.BeginAnimation(UIElement.OpacityProperty, null);

            OpeningLogoScale.BeginAnimation(ScaleTransform.ScaleXProperty, null);
            OpeningLogoScale.BeginAnimation(ScaleTransform.ScaleYProperty, null);
            OpeningLogoTranslate.BeginAnimation(TranslateTransform.YProperty, null);

            OpeningSubtitlePill.BeginAnimation(UIElement.OpacityProperty, null);
            OpeningSubtitleTranslate.BeginAnimation(TranslateTransform.YProperty, null);

            OpeningHostPill.BeginAnimation(UIElement.OpacityProperty, null);
            OpeningHostTranslate.BeginAnimation(TranslateTransform.YProperty, null);
        }

        private void PlayOpeningIntroAnimation()
        {
            // Reset to starting state.
            ClearOpeningIntroAnimations();

            // These local values are the first frame. They are set after clearing, so no value
            // held from a previous run hides them before the delayed timelines begin.
            OpeningIntroOverlay.Opacity = 1;

            OpeningBgScale.ScaleX = 1;
            OpeningBgScale.ScaleY = 1;

            OpeningPulseFlash.Opacity = 0;

            OpeningLogoScale.ScaleX = 1;
            OpeningLogoScale.ScaleY = 1;
            // The logo starts 760 units below its resting spot, and the subtitle and host pills
            // start 90 and 70 units below theirs. All three animate back to 0.
            OpeningLogoTranslate.Y = 760;

            OpeningSubtitlePill.Opacity = 0;
            OpeningSubtitleTranslate.Y = 90;

            OpeningHostPill.Opacity = 0;
            OpeningHostTranslate.Y = 70;

            // BounceEase in EaseOut mode rebounds near the end of the motion, with 2 rebounds
            // here. A higher Bounciness makes each rebound smaller.
            var boing = new BounceEase { EasingMode = EasingMode.EaseOut, Bounces = 2, Bounciness = 2.3 };
            var smooth = new CubicEase { EasingMode = EasingMode.EaseOut };

            // 1. Logo bounces up into frame (0.00s - 2.5s)
            RunAnim(OpeningLogoTranslate, TranslateTransform.YProperty, 760, 0, 0.0, 2.5, boing);

            // 2. Subtitle & Host pill slide and fade in gracefully (0.5s & 0.75s)
            RunAnim(OpeningSubtitlePill, UIElement.OpacityProperty, 0, 1, 0.5, 1.0, smooth);
            // RunAnim's two timing numbers are start and duration, not start and end. The subtitle
            // runs from 0.5s to 1.5s, and the host pill from 0.75s to 1.7s.
            RunAnim(OpeningSubtitleTranslate, TranslateTransform.YProperty, 90, 0, 0.5, 1.0, smooth);

            RunAnim(OpeningHostPill, UIElement.OpacityProperty, 0, 1, 0.75, 0.95, smooth);
            RunAnim(OpeningHostTranslate, TranslateTransform.YProperty, 70, 0, 0.75, 0.95, smooth);

            // 3. Ken Burns continuous background zoom starting at 1.2s (12.0s loop)
            var bgZoomX = new DoubleAnimation(1.0, 1.20, TimeSpan.FromSeconds(12.0))
            {
                BeginTime = TimeSpan.FromSeconds(1.2),
                AutoReverse = true,
                RepeatBehavior = RepeatBehavior.Forever,
            };
            // X and Y get separate but identical timelines so the background scales uniformly.
            // With AutoReverse, each 12s leg runs forward and then back, giving a 24s cycle from
            // 1.0 to 1.2 and back. It starts at 1.2s, while the logo is still bouncing in.
            var bgZoomY = new DoubleAnimation(1.0, 1.20, TimeSpan.FromSeconds(12.0))
            {
                BeginTime = TimeSpan.FromSeconds(1.2),
                AutoReverse = true,
                RepeatBehavior = RepeatBehavior.Forever,
            };
            OpeningBgScale.BeginAnimation(ScaleTransform.ScaleXProperty, bgZoomX, HandoffBehavior.SnapshotAndReplace);
            OpeningBgScale.BeginAnimation(ScaleTransform.ScaleYProperty, bgZoomY, HandoffBehavior.SnapshotAndReplace);

            // 4. Subtle continuous logo breathing zoom starting at 2.5s (6.0s loop)
            var logoZoomX = new DoubleAnimation(1.0, 1.06, TimeSpan.FromSeconds(6.0))
            {
                BeginTime = TimeSpan.FromSeconds(2.5),
                AutoReverse = true,
                RepeatBehavior = RepeatBehavior.Forever,
            };
            // Breathing begins at 2.5s, exactly when the logo's bounce-in ends. It then swings
            // between 1.0 and 1.06 on a 12s round trip.
            var logoZoomY = new DoubleAnimation(1.0, 1.06, TimeSpan.FromSeconds(6.0))
            {
                BeginTime = TimeSpan.FromSeconds(2.5),
                AutoReverse = true,
                RepeatBehavior = RepeatBehavior.Forever,
            };
            OpeningLogoScale.BeginAnimation(ScaleTransform.ScaleXProperty, logoZoomX, HandoffBehavior.SnapshotAndReplace);
            OpeningLogoScale.BeginAnimation(ScaleTransform.ScaleYProperty, logoZoomY, HandoffBehavior.SnapshotAndReplace);

            // 5. Highlight pulse at 4.8s (2.4s sweep, looped)
            var shinePulse = new DoubleAnimation
            {
                From = 0.0,
                To = 0.30,
                BeginTime = TimeSpan.FromSeconds(4.8),
                Duration = TimeSpan.FromSeconds(2.4),
                AutoReverse = true,
                RepeatBehavior = RepeatBehavior.Forever,
            };
            // The flash rises from 0 to 0.30 opacity over 2.4s and falls back, a 4.8s cycle
            // repeated until the intro is cleared.
            OpeningPulseFlash.BeginAnimation(UIElement.OpacityProperty, shinePulse, HandoffBehavior.SnapshotAndReplace);
        }

        private void OnPhotoBackdropActivated(object? sender, System.EventArgs e)
        {
            if (!Dispatcher.CheckAccess())
            {
                Dispatcher.InvokeAsync(PlayPhotoBackdropAnimation);
                return;
            }

            PlayPhotoBackdropAnimation();
        }

        private void ClearPhotoBackdropAnimations()
        {
            // Only the properties animated by the photo sequence are cleared here. The intro and
            // reveal layers keep whatever they hold.
            PhotoBgScale.BeginAnimation(ScaleTransform.ScaleXProperty, null);
            PhotoBgScale.BeginAnimation(ScaleTransform.ScaleYProperty, null);

            PhotoLogoTranslate.BeginAnimation(TranslateTransform.YProperty, null);

            PhotoHeroCard.BeginAnimation(UIElement.OpacityProperty, null);
            PhotoHeroScale.BeginAnimation(ScaleTransform.ScaleXProperty, null);
            PhotoHeroScale.BeginAnimation(ScaleTransform.ScaleYProperty, null);

            PhotoHostPill.BeginAnimation(UIElement.OpacityProperty, null);
        }

        private void PlayPhotoBackdropAnimation()
        {
            ClearPhotoBackdropAnimations();

            // Reset values
            PhotoBgScale.ScaleX = 1.0;
            PhotoBgScale.ScaleY = 1.0;

            // The logo starts 180 units above its rest position and drops down to 0.
            PhotoLogoTranslate.Y = -180;

            PhotoHeroCard.Opacity = 0;
            // The hero card starts invisible at 84% of its size and grows to full size.
            PhotoHeroScale.ScaleX = 0.84;
            PhotoHeroScale.ScaleY = 0.84;

            PhotoHostPill.Opacity = 0;

            var smooth = new CubicEase { EasingMode = EasingMode.EaseOut };
            var boing = new BounceEase { EasingMode = EasingMode.EaseOut, Bounces = 2, Bounciness = 2.4 };
            // BackEase overshoots its target slightly and then settles. Amplitude 0.28 keeps the
            // overshoot small for the card's pop.
            var pop = new BackEase { EasingMode = EasingMode.EaseOut, Amplitude = 0.28 };

            // 1. Logo drops down into frame
            RunAnim(PhotoLogoTranslate, TranslateTransform.YProperty, -180, 0, 0.0, 1.15, boing);

            // 2. Soft card reveal (pop zoom + fade in from center at 0.2s)
            RunAnim(PhotoHeroCard, UIElement.OpacityProperty, 0, 1, 0.2, 0.45, null);
            // The card's fade uses no easing, so it is linear from 0.2s to 0.65s. The scale runs
            // from 0.2s to 0.75s with the overshoot, so the card is fully opaque before its size
            // settles.
            RunAnim(PhotoHeroScale, ScaleTransform.ScaleXProperty, 0.84, 1.0, 0.2, 0.55, pop);
            RunAnim(PhotoHeroScale, ScaleTransform.ScaleYProperty, 0.84, 1.0, 0.2, 0.55, pop);

            // 3. Host pill smooth fade-in (0.45s)
            RunAnim(PhotoHostPill, UIElement.OpacityProperty, 0, 1, 0.45, 0.55, smooth);

            // 4. Subtle Ken Burns background zoom
            var bgZoomX = new DoubleAnimation(1.0, 1.16, TimeSpan.FromSeconds(14.0))
            {
                AutoReverse = true,
                RepeatBehavior = RepeatBehavior.Forever,
            };
            // This zoom has no BeginTime, so it starts immediately. It runs from 1.0 to 1.16 over
            // 14s each way, a 28s cycle, until ClearPhotoBackdropAnimations runs on the next
            // activation or on close.
            var bgZoomY = new DoubleAnimation(1.0, 1.16, TimeSpan.FromSeconds(14.0))
            {
                AutoReverse = true,
                RepeatBehavior = RepeatBehavior.Forever,
            };
            PhotoBgScale.BeginAnimation(ScaleTransform.ScaleXProperty, bgZoomX, HandoffBehavior.SnapshotAndReplace);
            PhotoBgScale.BeginAnimation(ScaleTransform.ScaleYProperty, bgZoomY, HandoffBehavior.SnapshotAndReplace);
        }

        private void OnCaseRevealStarted(object? sender, CaseRevealEventArgs e)
        {
            if (!Dispatcher.CheckAccess())
            {
                // The event arguments are not passed on, so every reveal plays the identical
                // ceremony. Any per-case content must reach the layers another way.
                Dispatcher.InvokeAsync(PlayBriefcaseOpenAnimation);
                return;
            }

            PlayBriefcaseOpenAnimation();
        }

        private void OnCaseRevealCancelled(object? sender, System.EventArgs e)
        {
            if (!Dispatcher.CheckAccess())
            {
                // Cancelling removes the animations instead of fading them out. Each reveal layer
                // snaps to its base value, which is the value last set at the start of
                // PlayBriefcaseOpenAnimation if that has run.
                Dispatcher.InvokeAsync(ClearAllRevealAnimations);
                return;
            }

            ClearAllRevealAnimations();
        }

        // Wipe every reveal-related animation persistent value so the
        // overlay/layers can be cleanly retriggered. Called at the
        // start of a new play, when a reveal is cancelled and when
        // the window closes.
        private void ClearAllRevealAnimations()
        {
            CaseRevealOverlay.BeginAnimation(UIElement.OpacityProperty, null);

            SpotlightHalo.BeginAnimation(UIElement.OpacityProperty, null);
            HaloScale.BeginAnimation(ScaleTransform.ScaleXProperty, null);
            HaloScale.BeginAnimation(ScaleTransform.ScaleYProperty, null);

            BriefcaseScale.BeginAnimation(ScaleTransform.ScaleXProperty, null);
            BriefcaseScale.BeginAnimation(ScaleTransform.ScaleYProperty, null);
            BriefcaseTranslate.BeginAnimation(TranslateTransform.YProperty, null);

            LeftLatchTranslate.BeginAnimation(TranslateTransform.YProperty, null);
            RightLatchTranslate.BeginAnimation(TranslateTransform.YProperty, null);

            ClosedLidFront.BeginAnimation(UIElement.OpacityProperty, null);
            ClosedLidScale.BeginAnimation(ScaleTransform.ScaleYProperty, null);

            OpenLidInner.BeginAnimation(UIElement.OpacityProperty, null);
            OpenLidScale.BeginAnimation(ScaleTransform.ScaleYProperty, null);

            InteriorGlow.BeginAnimation(UIElement.OpacityProperty, null);

            RevealCard.BeginAnimation(UIElement.OpacityProperty, null);
            RevealCardScale.BeginAnimation(ScaleTransform.ScaleXProperty, null);
            RevealCardScale.BeginAnimation(ScaleTransform.ScaleYProperty, null);
            RevealCardTranslate.BeginAnimation(TranslateTransform.YProperty, null);

            MoodBanner.BeginAnimation(UIElement.OpacityProperty, null);
            MoodBannerScale.BeginAnimation(ScaleTransform.ScaleXProperty, null);
            MoodBannerScale.BeginAnimation(ScaleTransform.ScaleYProperty, null);
        }

        private void PlayBriefcaseOpenAnimation()
        {
            // Always start from a clean state so rapid re-triggers
            // re-use the same persistent fill values and don't drift.
            ClearAllRevealAnimations();

            // Base values for the whole ceremony: the overlay is opaque, the briefcase is small
            // and lowered, the lid is closed, and the card and banner are hidden and shrunk.
            CaseRevealOverlay.Opacity = 1;

            SpotlightHalo.Opacity = 0;
            HaloScale.ScaleX = 0.35;
            HaloScale.ScaleY = 0.35;

            BriefcaseScale.ScaleX = 0.32;
            BriefcaseScale.ScaleY = 0.32;
            // The briefcase starts at 32% of its size and 52 units low. It grows and rises into
            // place over the first 0.45s.
            BriefcaseTranslate.Y = 52;

            LeftLatchTranslate.Y = 0;
            RightLatchTranslate.Y = 0;

            ClosedLidFront.Opacity = 1;
            ClosedLidScale.ScaleY = 1;

            OpenLidInner.Opacity = 0;
            OpenLidScale.ScaleY = 0.02;

            InteriorGlow.Opacity = 0;

            RevealCard.Opacity = 0;
            RevealCardScale.ScaleX = 0.56;
            RevealCardScale.ScaleY = 0.56;
            RevealCardTranslate.Y = 96;

            MoodBanner.Opacity = 0;
            MoodBannerScale.ScaleX = 0.72;
            MoodBannerScale.ScaleY = 0.72;

            // ---- Entrance: spotlight zooms in around the briefcase ----
            var focus = new BackEase { EasingMode = EasingMode.EaseOut, Amplitude = 0.32 };
            // Timeline, all measured from this call: entrance 0–0.45s, halo 0.10–1.00s, latches
            // 0.28–0.56s, and lid 0.48–1.12s. After that come the glow 0.72–1.10s, the card
            // 0.78–1.24s and the banner 1.0–1.34s. Finally the overlay fades from 3.65s to 4.05s
            // and then holds at 0 until the next clear.
            RunAnim(BriefcaseScale, ScaleTransform.ScaleXProperty, 0.32, 1.0, 0.00, 0.45, focus);
            RunAnim(BriefcaseScale, ScaleTransform.ScaleYProperty, 0.32, 1.0, 0.00, 0.45, focus);
            RunAnim(BriefcaseTranslate, TranslateTransform.YProperty, 52, 0, 0.00, 0.45,
                new CubicEase { EasingMode = EasingMode.EaseOut });

            var haloFade = new CubicEase { EasingMode = EasingMode.EaseOut };
            // The halo reaches 0.9 opacity by 0.75s. Its scale keeps growing, to 1.28, until 1.0s,
            // so the glow is still widening after it is fully bright.
            RunAnim(SpotlightHalo, UIElement.OpacityProperty, 0.0, 0.9, 0.10, 0.65, haloFade);
            RunAnim(HaloScale, ScaleTransform.ScaleXProperty, 0.35, 1.28, 0.10, 0.90, haloFade);
            RunAnim(HaloScale, ScaleTransform.ScaleYProperty, 0.35, 1.28, 0.10, 0.90, haloFade);

            // ---- Latches unlatch with a tiny click-lift ----
            var latchClick = new BackEase { EasingMode = EasingMode.EaseOut, Amplitude = 0.5 };
            // Each latch lifts 16 units in 0.18s. The right latch starts 0.1s after the left, at
            // 0.38s against 0.28s, so the two clicks are staggered.
            RunAnim(LeftLatchTranslate, TranslateTransform.YProperty, 0, -16, 0.28, 0.18, latchClick);
            RunAnim(RightLatchTranslate, TranslateTransform.YProperty, 0, -16, 0.38, 0.18, latchClick);

            // ---- Lid swings up as the closed face fades out ----
            var lidLift = new CubicEase { EasingMode = EasingMode.EaseIn };
            // The closed lid flattens to 2% height from 0.48s to 0.78s. Its front fades from 0.74s
            // to 0.80s.
            RunAnim(ClosedLidScale, ScaleTransform.ScaleYProperty, 1.0, 0.02, 0.48, 0.30, lidLift);
            RunAnim(ClosedLidFront, UIElement.OpacityProperty, 1.0, 0.0, 0.74, 0.06);

            // The open lid appears from 0.75s to 0.80s and grows from the same 2% height over
            // 0.76s to 1.12s. The closed face and the open face therefore trade places at the
            // flattened point.
            RunAnim(OpenLidInner, UIElement.OpacityProperty, 0.0, 1.0, 0.75, 0.05);
            RunAnim(OpenLidScale, ScaleTransform.ScaleYProperty, 0.02, 1.0, 0.76, 0.36,
                new BackEase { EasingMode = EasingMode.EaseOut, Amplitude = 0.25 });

            // ---- Inner glow blossoms ----
            RunAnim(InteriorGlow, UIElement.OpacityProperty, 0.0, 1.0, 0.72, 0.38,
                new CubicEase { EasingMode = EasingMode.EaseOut });

            // ---- Package pops out of the case ----
            var pop = new BackEase { EasingMode = EasingMode.EaseOut, Amplitude = 0.38 };
            // The card fades in linearly from 0.78s to 1.00s. It grows and rises from 0.78s to
            // 1.24s, ending 24 units above its rest position rather than at 0.
            RunAnim(RevealCard, UIElement.OpacityProperty, 0.0, 1.0, 0.78, 0.22);
            RunAnim(RevealCardScale, ScaleTransform.ScaleXProperty, 0.56, 1.0, 0.78, 0.46, pop);
            RunAnim(RevealCardScale, ScaleTransform.ScaleYProperty, 0.56, 1.0, 0.78, 0.46, pop);
            RunAnim(RevealCardTranslate, TranslateTransform.YProperty, 96, -24, 0.78, 0.46, pop);

            // ---- Mood/value banner rubber-stamps in ----
            var stamp = new BackEase { EasingMode = EasingMode.EaseOut, Amplitude = 0.35 };
            // The banner starts at 1.0s, just as the card's fade-in finishes. It is opaque by
            // 1.22s and finishes its overshooting stamp scale at 1.34s.
            RunAnim(MoodBanner, UIElement.OpacityProperty, 0.0, 1.0, 1.0, 0.22);
            RunAnim(MoodBannerScale, ScaleTransform.ScaleXProperty, 0.72, 1.0, 1.0, 0.34, stamp);
            RunAnim(MoodBannerScale, ScaleTransform.ScaleYProperty, 0.72, 1.0, 1.0, 0.34, stamp);

            // ---- Hold, then fade the whole overlay back out ----
            RunAnim(CaseRevealOverlay, UIElement.OpacityProperty, 1.0, 0.0, 3.65, 0.40,
                new CubicEase { EasingMode = EasingMode.EaseIn });
        }

        // ---- Animation helper ----
        // Starts a Holding animation on a DP with snapshot-and-replace
        // so re-triggering the ceremony smoothly retreats into the new
        // animation instead of snapping to the old end value first.
        private static void RunAnim(
            IAnimatable target,
            DependencyProperty property,
            double from,
            double to,
            double beginSec,
            double durationSec,
            IEasingFunction? easing = null)
        {
            // FillBehavior is left at its default, HoldEnd, so each property keeps its 'to' value
            // after finishing; this is why every sequence needs a Clear method. BeginTime counts
            // from this BeginAnimation call, so all RunAnim calls in one Play method share the
            // same zero point. A null easing gives linear motion.
            var anim = new DoubleAnimation
            {
                From = from,
                To = to,
                BeginTime = TimeSpan.FromSeconds(beginSec),
                Duration = TimeSpan.FromSeconds(durationSec),
                EasingFunction = easing,
            };
            target.BeginAnimation(property, anim, HandoffBehavior.SnapshotAndReplace);
        }

        // ---- ICaptureSource ---------------------------------------
        /// <summary>
        /// Renders the visible content of this window into a 96-DPI
        /// premultiplied BGRA bitmap at the window's current layout
        /// size. Falls back to 1920x1080 when the window has not been
        /// laid out yet.
        /// </summary>
        public BitmapSource? CaptureBitmap()
        {
            // ActualWidth and ActualHeight are device-independent units. At 96 DPI one unit maps
            // to one pixel, so a 1280x720 layout yields a 1280x720 bitmap whatever the monitor's
            // scaling is.
            double w = ActualWidth;
            double h = ActualHeight;
            // Each dimension falls back on its own, so a window that has a width but no height yet
            // is captured at that width by 1080.
            if (w <= 0) w = 1920;
            if (h <= 0) h = 1080;

            // The casts truncate fractional sizes, so a width of 1279.6 becomes 1279 pixels.
            var rtb = new RenderTargetBitmap(
                (int)w, (int)h, 96, 96, PixelFormats.Pbgra32);
            // Render draws the window's visual tree as it stands at this moment, including the
            // current values of any running animations.
            rtb.Render(this);
            return rtb;
        }

        // ---- Keyboard / fullscreen controls -----------------------
        private void OnWindowKeyDown(object sender, KeyEventArgs e)
        {
            // F11 toggles fullscreen. Escape exits fullscreen but
            // stays open (so the operator can still close it via the
            // X if they want).
            if (e.Key == Key.F11)
            {
                // F11 works from any window state; see ToggleFullscreen for how each state is
                // handled.
                ToggleFullscreen();
            }
            else if (e.Key == Key.Escape && WindowState == WindowState.Maximized)
            {
                // Escape only acts on a maximized window. In the Normal or Minimized state it does
                // nothing, and it never closes the window.
                WindowState = WindowState.Normal;
            }
        }

        private void OnMinimizeClick(object sender, RoutedEventArgs e)
        {
            // Minimizing keeps the window and its running animations alive; only closing triggers
            // the cleanup in OnWindowClosed.
            WindowState = WindowState.Minimized;
        }

        private void OnToggleFullscreenClick(object sender, RoutedEventArgs e)
        {
            ToggleFullscreen();
        }

        private void OnCloseClick(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private void ToggleFullscreen()
        {
            // Any state other than Maximized goes to Maximized. This includes Minimized, so
            // toggling a minimized window maximizes it rather than restoring its normal size.
            WindowState = WindowState == WindowState.Maximized
                ? WindowState.Normal
                : WindowState.Maximized;
        }
    }
}
