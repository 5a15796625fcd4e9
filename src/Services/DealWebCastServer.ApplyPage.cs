/*
 * Holds the phone sign-up page for the contestant draw, which the server sends for /apply, /join
 * and /signup. Its script reads venue branding, the entry count and whether sign-ups are open from
 * /api/apply-info when the page loads and every 4 seconds after that. It posts the trimmed name to
 * /api/apply. After the server accepts an entry, the confirmed name is kept in sessionStorage, so
 * reloading the same tab shows the confirmation instead of the form until "Enter Another Person"
 * clears it.
 */
namespace DealOrNoDeal.Services
{
    public sealed partial class DealWebCastServer
    {
        /// <summary>
        /// The script reads the server's JSON in its C# property casing (info.IsOpen, res.Ok,
        /// res.FormattedName) but posts the lower-case key name. A name shorter than 2 characters
        /// after trimming is never sent. The button stays disabled while a post is in flight, so
        /// Enter can't submit twice, and the finally block re-enables it in every outcome. Fetch or
        /// parse failures in loadInfo are swallowed and the page keeps its current state until the
        /// next poll. The count line shows 'Be the first to enter!' for 0, '1 entry in the draw'
        /// for 1 and '3 entries in the draw' for 3.
        /// </summary>
        private const string ApplyHtml = """
<!DOCTYPE html>
<html lang="en">
<head>
<meta charset="utf-8"/>
<meta name="viewport" content="width=device-width, initial-scale=1.0, maximum-scale=1.0, user-scalable=no"/>
<title>Deal or No Deal — Enter Contestant Draw</title>
<style>
  * { box-sizing: border-box; margin: 0; padding: 0; }
  html, body { min-height: 100%; background: radial-gradient(circle at 50% 18%, #361a09 0%, #140a06 58%, #070507 100%); color: #f9fafb; font-family: 'Segoe UI', system-ui, -apple-system, sans-serif; }
  .wrap { max-width: 460px; margin: 0 auto; padding: 22px 18px 40px; display: flex; flex-direction: column; align-items: center; text-align: center; }
  .venue-pill { display: none; padding: 6px 16px; border-radius: 999px; background: rgba(120,53,15,0.5); border: 1.5px solid #f59e0b; color: #fde68a; font-size: 12px; font-weight: 800; letter-spacing: 1.8px; text-transform: uppercase; margin-bottom: 10px; }
  .badge { font-size: 13px; font-weight: 900; letter-spacing: 2.5px; color: #fbbf24; margin-bottom: 10px; }
  .marquee { width: 100%; border: 3px solid #f59e0b; border-radius: 18px; padding: 16px 14px; background: linear-gradient(180deg, rgba(41,19,7,0.94), rgba(17,9,7,0.96)); box-shadow: 0 0 28px rgba(245,158,11,0.28); }
  .title { font-size: 30px; font-weight: 900; letter-spacing: 1px; color: #fde047; line-height: 1.08; }
  .prize-card { margin-top: 14px; width: 100%; border-radius: 16px; padding: 12px 16px; background: linear-gradient(135deg, #b45309, #78350f); border: 2px solid #fde047; }
  .prize-lbl { font-size: 11px; font-weight: 900; letter-spacing: 2.5px; color: #fef08a; }
  .prize-amt { font-size: 36px; font-weight: 900; color: #fff; line-height: 1.1; }
  .card { margin-top: 18px; width: 100%; background: rgba(20,18,31,0.95); border: 1.5px solid #352d4d; border-radius: 16px; padding: 20px 18px; }
  .lbl { font-size: 14px; font-weight: 700; color: #e5e7eb; margin-bottom: 10px; display: block; text-align: left; }
  input[type="text"] { width: 100%; padding: 14px 16px; font-size: 18px; font-weight: 700; border-radius: 12px; border: 2px solid #4b3f6b; background: #0e0c16; color: #fff; outline: none; }
  input[type="text"]:focus { border-color: #f59e0b; }
  .btn { margin-top: 14px; width: 100%; padding: 15px 18px; font-size: 18px; font-weight: 900; border-radius: 12px; border: 2px solid #fde047; background: linear-gradient(180deg, #f59e0b, #b45309); color: #111827; cursor: pointer; }
  .btn:disabled { opacity: 0.5; cursor: default; }
  .msg { margin-top: 12px; font-size: 14px; font-weight: 700; line-height: 1.4; }
  .msg.err { color: #fca5a5; }
  .msg.ok { color: #6ee7b7; }
  .done-box { display: none; padding: 18px 14px; border-radius: 14px; background: rgba(6,78,59,0.45); border: 2px solid #34d399; margin-top: 16px; width: 100%; }
  .done-name { font-size: 24px; font-weight: 900; color: #fef08a; margin: 6px 0; }
  .link-btn { margin-top: 12px; background: transparent; border: 1px solid #6ee7b7; color: #a7f3d0; padding: 8px 14px; border-radius: 8px; font-size: 13px; font-weight: 700; cursor: pointer; }
  .closed-box { display: none; margin-top: 18px; width: 100%; padding: 18px; border-radius: 14px; background: rgba(127,29,29,0.45); border: 2px solid #f87171; color: #fecaca; font-weight: 700; font-size: 15px; }
  .meta { margin-top: 16px; font-size: 13px; color: #9ca3af; font-weight: 600; }
</style>
</head>
<body>
<div class="wrap">
  <img id="venueLogoImg" style="display:none;max-height:72px;max-width:240px;object-fit:contain;margin-bottom:10px;" alt="Venue Logo"/>
  <div class="venue-pill" id="venuePill"></div>
  <div id="venueTaglineText" style="display:none;font-size:13px;font-weight:800;margin-bottom:8px;"></div>
  <div class="badge" id="editionBadge">💼 LIVE GAME SHOW EDITION</div>
  <div class="marquee">
    <div class="title">DEAL OR NO DEAL</div>
    <div style="font-size:13px;color:#d6d3d1;margin-top:4px;" id="hostText">Contestant Sign-Up</div>
  </div>
  <div class="prize-card" id="prizeCard">
    <div class="prize-lbl">TOP PRIZE</div>
    <div class="prize-amt" id="topPrizeText">$1,000</div>
  </div>

  <div class="closed-box" id="closedBox">🔒 Sign-ups are currently closed — watch the big screen for the Contestant Draw!</div>

  <div class="card" id="formCard">
    <label class="lbl" for="nameInput">Enter Your First &amp; Last Name</label>
    <input type="text" id="nameInput" maxlength="60" placeholder="e.g., Sarah O'Neal" autocomplete="name" />
    <button class="btn" id="submitBtn" onclick="submitEntry()">🎟️ Enter Contestant Draw!</button>
    <div class="msg" id="statusMsg"></div>
  </div>

  <div class="done-box" id="doneBox">
    <div style="font-size:28px;">💼🎟️</div>
    <div style="font-size:14px;font-weight:800;color:#6ee7b7;">YOU'RE IN THE CONTESTANT DRAW!</div>
    <div class="done-name" id="confirmedName"></div>
    <div style="font-size:13px;color:#e5e7eb;">Listen for the host and watch the screen when we shuffle &amp; draw the player!</div>
    <button class="link-btn" onclick="resetForFriend()">+ Enter Another Person</button>
  </div>

  <div class="meta" id="poolCountText"></div>
</div>
<script>
const savedKey = 'dond_entered_name';
async function loadInfo() {
  try {
    const r = await fetch('/api/apply-info', { cache: 'no-store' });
    if (!r.ok) return;
    const info = await r.json();
    const accent = info.VenueBrandColorHex || '#f59e0b';
    const logoEl = document.getElementById('venueLogoImg');
    if (info.VenueLogoDataUri) {
      logoEl.src = info.VenueLogoDataUri;
      logoEl.style.display = 'block';
    } else {
      logoEl.style.display = 'none';
    }
    const vp = document.getElementById('venuePill');
    if (info.VenueName) {
      vp.textContent = 'LIVE AT ' + info.VenueName;
      vp.style.borderColor = accent;
      vp.style.display = 'inline-block';
    } else {
      vp.style.display = 'none';
    }
    const vt = document.getElementById('venueTaglineText');
    if (info.VenueTagline) {
      vt.textContent = info.VenueTagline;
      vt.style.color = accent;
      vt.style.display = 'block';
    } else {
      vt.style.display = 'none';
    }
    if (info.HostName) {
      document.getElementById('hostText').textContent = 'Hosted by ' + info.HostName;
    }
    if (info.EditionBadge) {
      document.getElementById('editionBadge').textContent = info.EditionBadge;
    }
    if (info.TopPrize) {
      document.getElementById('topPrizeText').textContent = info.TopPrize;
    }
    document.getElementById('poolCountText').textContent =
      info.ApplicantCount > 0 ? `${info.ApplicantCount} ${info.ApplicantCount === 1 ? 'entry' : 'entries'} in the draw` : 'Be the first to enter!';

    const saved = sessionStorage.getItem(savedKey);
    if (!info.IsOpen) {
      document.getElementById('closedBox').style.display = 'block';
      document.getElementById('formCard').style.display = 'none';
      document.getElementById('doneBox').style.display = saved ? 'block' : 'none';
      if (saved) document.getElementById('confirmedName').textContent = saved;
    } else {
      document.getElementById('closedBox').style.display = 'none';
      if (saved) {
        document.getElementById('formCard').style.display = 'none';
        document.getElementById('doneBox').style.display = 'block';
        document.getElementById('confirmedName').textContent = saved;
      } else {
        document.getElementById('formCard').style.display = 'block';
        document.getElementById('doneBox').style.display = 'none';
      }
    }
  } catch (e) {}
}

async function submitEntry() {
  const input = document.getElementById('nameInput');
  const btn = document.getElementById('submitBtn');
  const msg = document.getElementById('statusMsg');
  const raw = (input.value || '').trim();
  if (raw.length < 2) {
    msg.className = 'msg err';
    msg.textContent = 'Please enter your name (at least 2 characters).';
    input.focus();
    return;
  }
  btn.disabled = true;
  msg.className = 'msg';
  msg.textContent = 'Submitting your entry...';
  try {
    const r = await fetch('/api/apply', {
      method: 'POST',
      headers: { 'Content-Type': 'application/json' },
      body: JSON.stringify({ name: raw })
    });
    const res = await r.json();
    if (res.Ok) {
      sessionStorage.setItem(savedKey, res.FormattedName || raw);
      input.value = '';
      msg.textContent = '';
      await loadInfo();
    } else {
      msg.className = 'msg err';
      msg.textContent = res.Message || 'Unable to submit right now.';
    }
  } catch (e) {
    msg.className = 'msg err';
    msg.textContent = 'Connection error. Make sure you are on the venue Wi-Fi.';
  } finally {
    btn.disabled = false;
  }
}

function resetForFriend() {
  sessionStorage.removeItem(savedKey);
  loadInfo();
}

document.getElementById('nameInput').addEventListener('keydown', e => {
  if (e.key === 'Enter' && !document.getElementById('submitBtn').disabled) submitEntry();
});
loadInfo();
setInterval(loadInfo, 4000);
</script>
</body>
</html>
""";
    }
}
