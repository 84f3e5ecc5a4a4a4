/*
 * Turns each request the page posts into exactly one JSON reply string that echoes the request's
 * id, with any failure (bad JSON, a missing or unknown op) reported as an ok:false reply instead
 * of an exception. InjectScript supplies the page side: it numbers each call, keeps its Promise
 * handlers under that number, posts the request, and settles the matching Promise when a reply
 * carrying that id arrives.
 */
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace PopoChat;

/// <summary>
/// The bridge between the page and the app: the page posts {"id", "op", ...} through
/// window.popoChat.call, and gets back {"id", "ok", "result"} or {"id", "ok": false, "error"}.
/// </summary>
internal static class LocalOps
{
    internal static string HandleMessage(string json)
    {
        // Declared outside the try so the catch can still use it; it stays null when parsing
        // fails, so such a reply carries "id": null, which matches no pending call on the page.
        JsonNode? id = null;
        try
        {
            var request = JsonNode.Parse(json) as JsonObject ?? throw new JsonException("the request is not a JSON object");
            // Cloned because a JsonNode can have only one parent: the original belongs to request
            // and would throw if attached to the reply object.
            id = request["id"]?.DeepClone();
            // A non-string op, such as a number or an object, makes this cast throw, and the catch
            // turns that into an error reply.
            var op = (string?)request["op"];
            switch (op)
            {
                case "appInfo":
                    var result = new JsonObject
                    {
                        ["name"] = Program.ProductName,
                        ["version"] = Assembly.GetExecutingAssembly().GetName().Version?.ToString(),
                    };
                    return Reply(id, true, result);
                // Reached both when "op" is absent and when it is JSON null.
                case null:
                    return Reply(id, false, "missing op");
                default:
                    return Reply(id, false, "unknown op: " + op);
            }
        }
        catch (Exception ex)
        {
            return Reply(id, false, ex.Message);
        }
    }

    /// <summary>
    /// The value goes under "result" when ok is true and under "error" otherwise, so a reply never
    /// carries both keys; error text arrives here as a string converted to a JsonNode.
    /// </summary>
    private static string Reply(JsonNode? id, bool ok, JsonNode? value) =>
        new JsonObject { ["id"] = id, ["ok"] = ok, [ok ? "result" : "error"] = value }.ToJsonString();

    /// <summary>Gives the page window.popoChat.call(op, args), a Promise settled by the app's reply.</summary>
    internal static string InjectScript() => """
        (function () {
          var webview = window.chrome && window.chrome.webview;
          if (!webview || window.popoChat) return;
          var pending = {}, lastId = 0;
          webview.addEventListener('message', function (e) {
            var reply = e.data, call = reply && pending[reply.id];
            if (!call) return;
            delete pending[reply.id];
            if (reply.ok) call.resolve(reply.result); else call.reject(new Error(reply.error));
          });
          window.popoChat = {
            call: function (op, args) {
              return new Promise(function (resolve, reject) {
                var id = ++lastId;
                pending[id] = { resolve: resolve, reject: reject };
                webview.postMessage(JSON.stringify(Object.assign({}, args, { id: id, op: op })));
              });
            }
          };
        })();
        """;
}
