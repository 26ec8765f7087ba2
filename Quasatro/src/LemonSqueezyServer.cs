using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Text.Json;

namespace Quasatro
{
    /// <summary>Risposta del server licenze, come la legge LicenseManager.</summary>
    public class LicenseReply
    {
        public bool Ok;
        /// <summary>Il motivo del rifiuto o dell'errore, da mostrare all'utente.</summary>
        public string Message;
        public string InstanceId;
        public string CustomerName;
        /// <summary>Server non raggiunto: la chiave salvata resta com'è.</summary>
        public bool NetworkError;
    }

    // Client della License API di Lemon Squeezy: POST con campi di form,
    // risposte JSON. Solo System.Net.Http e System.Text.Json, niente WPF.
    public class LemonSqueezyServer : ILicenseServer
    {
        const string Unreachable =
            "Impossibile contattare il server delle licenze: controlla la connessione a internet e riprova.";

        readonly string baseUrl;
        readonly HttpClient client = new HttpClient { Timeout = TimeSpan.FromSeconds(15) };

        public LemonSqueezyServer(string baseUrl = "https://api.lemonsqueezy.com")
        {
            this.baseUrl = (baseUrl ?? "").TrimEnd('/');
        }

        public LicenseReply Activate(string key, string pcName)
        {
            var r = Post("activate", "activated", new Dictionary<string, string>
            {
                ["license_key"] = key ?? "",
                ["instance_name"] = pcName ?? ""
            });
            // Senza id dell'istanza l'attivazione non si può né verificare né disattivare.
            if (r.Ok && r.InstanceId == null) return Network();
            return r;
        }

        public LicenseReply Validate(string key, string instanceId) =>
            Post("validate", "valid", Fields(key, instanceId));

        public LicenseReply Deactivate(string key, string instanceId) =>
            Post("deactivate", "deactivated", Fields(key, instanceId));

        static Dictionary<string, string> Fields(string key, string instanceId)
        {
            var f = new Dictionary<string, string> { ["license_key"] = key ?? "" };
            if (!string.IsNullOrEmpty(instanceId)) f["instance_id"] = instanceId;
            return f;
        }

        static LicenseReply Network() => new LicenseReply { Ok = false, NetworkError = true, Message = Unreachable };

        LicenseReply Post(string action, string flag, Dictionary<string, string> fields)
        {
            int status;
            string body;
            try
            {
                using var req = new HttpRequestMessage(HttpMethod.Post, baseUrl + "/v1/licenses/" + action)
                {
                    Content = new FormUrlEncodedContent(fields)
                };
                req.Headers.Accept.ParseAdd("application/json");
                // Sincrono: lo chiamano un thread di sfondo o il dialog della licenza.
                using var resp = client.Send(req);
                status = (int)resp.StatusCode;
                using var reader = new StreamReader(resp.Content.ReadAsStream());
                body = reader.ReadToEnd();
            }
            catch (Exception)
            {
                // Nessuna risposta, timeout, indirizzo non valido.
                return Network();
            }

            // Errori del server e limiti di frequenza non sono un rifiuto della chiave.
            if (status >= 500 || status == (int)HttpStatusCode.TooManyRequests ||
                status == (int)HttpStatusCode.RequestTimeout)
                return Network();

            JsonDocument doc;
            try { doc = JsonDocument.Parse(body); }
            catch (JsonException) { return Network(); }
            using (doc)
            {
                var root = doc.RootElement;
                if (root.ValueKind != JsonValueKind.Object) return Network();
                string error = Str(root, "error");
                bool success = status >= 200 && status < 300;
                // Un 4xx senza motivo non si sa leggere: meglio non toccare la chiave.
                if (!success && error == null) return Network();
                bool ok = success && Bool(root, flag);
                return new LicenseReply
                {
                    Ok = ok,
                    Message = ok ? null : error ?? "La chiave di licenza non è valida.",
                    InstanceId = Str(Prop(root, "instance"), "id"),
                    CustomerName = Str(Prop(root, "meta"), "customer_name")
                };
            }
        }

        static JsonElement Prop(JsonElement e, string name) =>
            e.ValueKind == JsonValueKind.Object && e.TryGetProperty(name, out var v) ? v : default;

        static string Str(JsonElement e, string name)
        {
            var v = Prop(e, name);
            if (v.ValueKind == JsonValueKind.String) return string.IsNullOrWhiteSpace(v.GetString()) ? null : v.GetString();
            // Gli id possono arrivare anche come numeri.
            return v.ValueKind == JsonValueKind.Number ? v.GetRawText() : null;
        }

        static bool Bool(JsonElement e, string name) => Prop(e, name).ValueKind == JsonValueKind.True;
    }
}
