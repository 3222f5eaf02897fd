// Stand-in of the card issuer's 3-D Secure ACS page, written from the plugin's calls: the Challenge view posts
// creq + threeDSSessionData here; the cardholder approves or declines; the page then posts cres +
// threeDSSessionData to the transaction's strongCustomerAuthentication.notificationUrl.
using System.Net;

static class Acs
{
    public static async Task<IResult> HandleAsync(HttpRequest r, Gateway gw)
    {
        var form = r.HasFormContentType ? await r.ReadFormAsync() : null;
        string V(string k) => (form != null && form.ContainsKey(k) ? form[k] : r.Query[k]).ToString();
        string creq = V("creq"), data = V("threeDSSessionData"), choice = V("choice");
        Func<string, string> e = WebUtility.HtmlEncode;
        lock (gw)
        {
            var t = gw.Txs.Values.FirstOrDefault(x => x.Pending && x.CReq == creq);
            if (t == null)
                return Page("<p>No 3-D Secure challenge is waiting for this request.</p>", 404);
            if (!(choice is "approve" or "decline"))
                return Page($"<h1>3-D Secure check</h1><p>Payment of {t.Amount / 100m:0.00} {e(t.Currency)} with the card ending {t.Card.Number[^4..]}.</p>" +
                    $"<form method='post'><input type='hidden' name='creq' value='{e(creq)}'><input type='hidden' name='threeDSSessionData' value='{e(data)}'>" +
                    "<button name='choice' value='approve'>Approve</button> <button name='choice' value='decline'>Decline</button></form>");
            // This CRes holds fewer fields than an EMV 3-D Secure CRes, which also carries
            // messageVersion, threeDSServerTransID and challengeCompletionInd, and it uses
            // transactionId, which that format does not define.
            t.Cres = Gateway.B64u(new { messageType = "CRes", transactionId = t.Id, transStatus = choice == "approve" ? "Y" : "N", acsTransID = Gateway.NewId() });
            return Page($"<form id='cres' method='post' action='{e(t.Notify)}'><input type='hidden' name='cres' value='{e(t.Cres)}'>" +
                $"<input type='hidden' name='threeDSSessionData' value='{e(data)}'><noscript><button>Continue</button></noscript></form>" +
                "<script>document.getElementById('cres').submit();</script>");
        }
    }

    static IResult Page(string body, int status = 200) => Results.Content(
        "<!DOCTYPE html><html><head><meta charset='utf-8'><title>3-D Secure</title></head><body>" + body + "</body></html>",
        "text/html; charset=utf-8", null, status);
}
