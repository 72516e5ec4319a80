/*
 * Builds the HTML page shown in place of a blocked site by putting the visited domain into one
 * fixed template. Render is the only entry point: it encodes the domain and swaps it in for the
 * {DOMAIN} marker, giving a complete self-contained document with inline CSS, SVG icons and
 * script. BlockPageServer.Answer returns this text for every path except the request endpoint. The
 * page's button calls that same endpoint on the host it was loaded from, so the page and Answer
 * stay linked only by the shared /__sk_req path.
 */
using System.Net;

namespace LorviRio.Service;

/// <summary>Trang "chặn" hiện trong trình duyệt khi bé vào domain bị chặn: nút xin
/// phép (gọi /__sk_req -> BlockPageServer báo bố mẹ) + quay lại. Domain được HTML-encode.</summary>
public static class BlockPage
{
    /// <summary>
    /// The template is one constant with a single {DOMAIN} marker inside the .url box. Because
    /// Render uses string.Replace rather than a format call, the many literal braces in the CSS and
    /// script need no escaping. The script's fetch uses a relative path, so the request goes back
    /// to whatever host and scheme served the page. fetch resolves for any HTTP response, even an
    /// error status, so any reply reveals the hidden #done line, while a network failure is caught
    /// and ignored, leaving the page unchanged.
    /// </summary>
    private const string Html =
        "<!DOCTYPE html><html lang=\"vi\"><head><meta charset=\"UTF-8\">\n" +
        "<meta name=\"viewport\" content=\"width=device-width, initial-scale=1.0\">\n" +
        "<title>Trang bị chặn</title>\n" +
        "<style>\n" +
        "  *{box-sizing:border-box;margin:0;padding:0}\n" +
        "  body{font-family:'Segoe UI',system-ui,sans-serif;min-height:100vh;display:flex;align-items:center;justify-content:center;\n" +
        "    background:linear-gradient(135deg,#EEF2FF 0%,#F5F3FF 50%,#FDF2F8 100%);color:#0F172A;padding:24px}\n" +
        "  .card{width:100%;max-width:440px;background:#fff;border-radius:28px;padding:40px 32px 24px;text-align:center;\n" +
        "    box-shadow:0 24px 60px -16px rgba(99,102,241,.28),0 0 0 1px rgba(15,23,42,.04)}\n" +
        "  .ico{width:76px;height:76px;margin:0 auto 20px;border-radius:22px;display:flex;align-items:center;justify-content:center;\n" +
        "    background:linear-gradient(135deg,#6366F1,#8B5CF6);box-shadow:0 10px 28px -8px rgba(99,102,241,.6)}\n" +
        "  .ico svg{width:38px;height:38px;color:#fff}\n" +
        "  h1{font-size:22px;font-weight:700;letter-spacing:-.02em}\n" +
        "  .sub{font-size:14px;color:#64748B;margin-top:8px;line-height:1.55}\n" +
        "  .chip{display:inline-flex;align-items:center;gap:6px;margin-top:16px;padding:6px 12px;border-radius:999px;\n" +
        "    background:#FEE2E2;color:#B91C1C;font-size:12px;font-weight:600}\n" +
        "  .chip svg{width:13px;height:13px}\n" +
        "  .done svg{width:15px;height:15px;vertical-align:-2px;margin-right:4px}\n" +
        "  .url{margin-top:16px;padding:11px 14px;border-radius:12px;background:#F8FAFC;border:1px solid #E2E8F0;\n" +
        "    font-family:'Consolas',monospace;font-size:12.5px;color:#475569;word-break:break-all}\n" +
        "  .acts{margin-top:22px;display:flex;flex-direction:column;gap:10px}\n" +
        "  .btn{height:48px;border:none;border-radius:12px;font-size:14.5px;font-weight:600;font-family:inherit;cursor:pointer;\n" +
        "    display:inline-flex;align-items:center;justify-content:center;gap:8px;transition:all .15s}\n" +
        "  .btn svg{width:18px;height:18px}\n" +
        "  .btn-p{background:linear-gradient(135deg,#6366F1,#8B5CF6);color:#fff;box-shadow:0 6px 16px -4px rgba(99,102,241,.5)}\n" +
        "  .btn-p:hover{filter:brightness(1.06)}\n" +
        "  .btn-g{background:#fff;color:#0F172A;border:1px solid #E2E8F0}\n" +
        "  .btn-g:hover{background:#F8FAFC}\n" +
        "  .foot{margin-top:20px;font-size:11.5px;color:#94A3B8}\n" +
        "  .foot b{color:#6366F1;font-weight:700}\n" +
        "  .done{margin-top:14px;font-size:13px;color:#059669;font-weight:600;display:none}\n" +
        "</style></head><body>\n" +
        "<div class=\"card\">\n" +
        "  <div class=\"ico\"><svg viewBox=\"0 0 24 24\" fill=\"none\" stroke=\"currentColor\" stroke-width=\"2\" stroke-linecap=\"round\" stroke-linejoin=\"round\"><path d=\"M12 22s8-4 8-10V5l-8-3-8 3v7c0 6 8 10 8 10z\"/></svg></div>\n" +
        "  <h1>Trang này bị chặn</h1>\n" +
        "  <p class=\"sub\">Bố mẹ chưa cho phép con truy cập nội dung này. Bố mẹ đã được thông báo.</p>\n" +
        "  <div class=\"chip\"><svg viewBox=\"0 0 24 24\" fill=\"none\" stroke=\"currentColor\" stroke-width=\"2.2\" stroke-linecap=\"round\" stroke-linejoin=\"round\"><rect x=\"3\" y=\"11\" width=\"18\" height=\"11\" rx=\"2\"/><path d=\"M7 11V7a5 5 0 0 1 10 0v4\"/></svg>Bị chặn theo cài đặt của bố mẹ</div>\n" +
        "  <div class=\"url\">{DOMAIN}</div>\n" +
        "  <div class=\"acts\">\n" +
        "    <button class=\"btn btn-p\" onclick=\"ask()\"><svg viewBox=\"0 0 24 24\" fill=\"none\" stroke=\"currentColor\" stroke-width=\"2\" stroke-linecap=\"round\" stroke-linejoin=\"round\"><path d=\"M22 2L11 13\"/><path d=\"M22 2l-7 20-4-9-9-4 20-7z\"/></svg>Xin phép bố mẹ truy cập</button>\n" +
        "    <button class=\"btn btn-g\" onclick=\"history.back()\"><svg viewBox=\"0 0 24 24\" fill=\"none\" stroke=\"currentColor\" stroke-width=\"2\" stroke-linecap=\"round\" stroke-linejoin=\"round\"><polyline points=\"15 18 9 12 15 6\"/></svg>Quay lại trang trước</button>\n" +
        "  </div>\n" +
        "  <div class=\"done\" id=\"done\"><svg viewBox=\"0 0 24 24\" fill=\"none\" stroke=\"currentColor\" stroke-width=\"2.4\" stroke-linecap=\"round\" stroke-linejoin=\"round\"><polyline points=\"20 6 9 17 4 12\"/></svg>Đã gửi lời xin phép tới bố mẹ</div>\n" +
        "  <div class=\"foot\">Bảo vệ bởi <b>LorviRio</b></div>\n" +
        "</div>\n" +
        "<script>function ask(){ fetch('/__sk_req').then(function(){document.getElementById('done').style.display='block';}).catch(function(){}); }</script>\n" +
        "</body></html>";

    /// <summary>
    /// Encoding runs before substitution, so characters such as &lt; or &amp; in a host name show
    /// as text rather than markup; for example a domain "a&lt;b" is inserted as "a&amp;lt;b". A
    /// null domain encodes to null, which makes Replace drop the marker and leave the box empty.
    /// </summary>
    public static string Render(string domain) => Html.Replace("{DOMAIN}", WebUtility.HtmlEncode(domain));
}
