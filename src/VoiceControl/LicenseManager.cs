using System;
using System.IO;
using System.Reflection;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Text;

namespace VoiceControl
{
    /// <summary>
    /// The driver's licence, held with a licensing service. A key is activated for this machine and
    /// then validated; only a key the service validated grants. The activated key is kept in a
    /// file, read back when the manager is built and validated again on each refresh, and deleted
    /// when the service refuses it. A request that fails, throws or answers otherwise than the
    /// service does on success never grants.
    /// </summary>
    internal sealed class LicenseManager
    {
        private const string ActivatePath = "/v1/customer-portal/license-keys/activate";
        private const string ValidatePath = "/v1/customer-portal/license-keys/validate";

        private readonly km options;
        private readonly string path;
        /// <summary>Serializes activations and refreshes, so the held key and its file change together.</summary>
        private readonly object gate = new object();
        private string heldKey;
        private string activationId;
        private volatile bool granted;
        private volatile string problem = "no licence key";

        internal LicenseManager(km options)
        {
            this.options = options;
            this.path = CachedFileStore.ResolveCachedCopy(options.D, C(options.mm));
            try
            {
                // The file holds the key and its activation id, one a line; it grants nothing
                // until the service validates it again.
                string[] lines = (options.mv(this.path) ?? string.Empty).Replace("\r", string.Empty).Split('\n');
                if (lines.Length > 1 && lines[0].Trim().Length > 0 && lines[1].Trim().Length > 0)
                {
                    this.heldKey = lines[0].Trim();
                    this.activationId = lines[1].Trim();
                    this.problem = "not validated yet";
                }
            }
            catch (Exception any)
            {
                options.mr("Licence file unreadable: " + any.Message);
            }
        }

        /// <summary>The licence file's name, relative to the licence folder.</summary>
        internal static string C(string fileName)
        {
            string name = fileName ?? string.Empty;
            return name.Substring(Math.Max(name.LastIndexOf('\\'), name.LastIndexOf('/')) + 1);
        }

        internal static string A(Assembly assembly)
        {
            Version version = assembly.GetName().Version;
            return version == null ? "0.0.0.0" : version.ToString();
        }

        /// <summary>Activates a key for this machine and validates it; a key already held is only validated again.</summary>
        internal void mk(string key)
        {
            string wanted = (key ?? string.Empty).Trim();
            if (wanted.Length == 0)
            {
                this.options.mq("No licence key given in " + this.options.a + ".");
                return;
            }

            lock (this.gate)
            {
                if (wanted == this.heldKey)
                {
                    this.Revalidate();
                    return;
                }

                string id = this.Activate(wanted);
                // A key that fails here leaves a licence already held as it was.
                if (id == null || this.Validate(wanted, id) != Outcome.Granted)
                {
                    return;
                }

                this.heldKey = wanted;
                this.activationId = id;
                this.granted = true;
                this.problem = null;
                try
                {
                    this.options.mw(this.path, wanted + "\n" + id + "\n");
                }
                catch (Exception any)
                {
                    this.options.mr("Licence file not written: " + any.Message);
                }
                this.options.mq("Licence granted for " + this.options.c + " (" + this.options.C + ").");
            }
        }

        /// <summary>Validates the held key again.</summary>
        internal void c()
        {
            lock (this.gate)
            {
                if (this.heldKey != null)
                {
                    this.Revalidate();
                }
            }
        }

        /// <summary>May this action run: only while a validated key is held.</summary>
        internal bool A(string action)
        {
            return this.granted;
        }

        internal string C()
        {
            return this.options.c + " " + this.options.mn + (this.granted
                ? ": licensed"
                : ": not licensed (" + this.problem + "); set " + this.options.a);
        }

        private void Revalidate()
        {
            Outcome outcome = this.Validate(this.heldKey, this.activationId);
            this.granted = outcome == Outcome.Granted;
            if (outcome != Outcome.Refused)
            {
                return;
            }

            // Only a key the service refuses is forgotten; a failed request keeps it for the next refresh.
            this.heldKey = null;
            this.activationId = null;
            try
            {
                this.options.mx(this.path);
            }
            catch (Exception any)
            {
                this.options.mr("Licence file not deleted: " + any.Message);
            }
        }

        /// <summary>The activation's id, or null.</summary>
        private string Activate(string key)
        {
            kl reply;
            if (!this.Post(ActivatePath, () => new ActivateRequest { Key = key, OrganizationId = this.options.b, Label = this.options.mo() }, out reply))
            {
                return null;
            }

            IdReply answer = reply.A == 200 ? WebClientHelper.DeserializeJson<IdReply>(reply.ml) : null;
            if (answer == null || string.IsNullOrEmpty(answer.Id))
            {
                this.Refuse("activation refused (" + reply.A + ")");
                return null;
            }
            return answer.Id;
        }

        private Outcome Validate(string key, string id)
        {
            kl reply;
            if (!this.Post(ValidatePath, () => new ValidateRequest { Key = key, OrganizationId = this.options.b, ActivationId = id }, out reply))
            {
                return Outcome.Failed;
            }

            StatusReply answer = reply.A == 200 ? WebClientHelper.DeserializeJson<StatusReply>(reply.ml) : null;
            if (answer != null && answer.Status == "granted")
            {
                this.problem = null;
                return Outcome.Granted;
            }

            bool refused = reply.A == 404 || (answer != null && (answer.Status == "revoked" || answer.Status == "disabled"));
            this.Refuse("validation " + (refused ? "refused" : "failed") + " (" + reply.A + (answer != null ? " " + answer.Status : string.Empty) + ")");
            return refused ? Outcome.Refused : Outcome.Failed;
        }

        /// <summary>False when the request threw or got no HTTP answer.</summary>
        private bool Post(string apiPath, Func<object> build, out kl reply)
        {
            reply = default(kl);
            try
            {
                using (MemoryStream body = new MemoryStream())
                {
                    object request = build();
                    new DataContractJsonSerializer(request.GetType()).WriteObject(body, request);
                    reply = this.options.mp(this.options.B.TrimEnd('/') + apiPath, Encoding.UTF8.GetString(body.ToArray()));
                }
            }
            catch (Exception any)
            {
                this.Refuse("licence request failed: " + any.Message);
                return false;
            }

            if (reply.A <= 0)
            {
                this.Refuse("licence request failed: " + reply.a);
                return false;
            }
            return true;
        }

        private void Refuse(string reason)
        {
            this.problem = reason;
            this.options.mr("Licence: " + reason);
        }

        private enum Outcome
        {
            Granted,
            Refused,
            Failed
        }

        /// <summary>
        /// Settings: <c>mm</c> the licence file's name, <c>a</c> the name of the key's setting,
        /// <c>B</c> the service's API base, <c>b</c> the organization id, <c>C</c> the product id,
        /// <c>c</c> the product name, <c>mn</c> the version, <c>D</c> the licence folder,
        /// <c>mo</c> this machine's id, <c>mp</c> a JSON POST, <c>mq</c>/<c>mr</c> info and error
        /// logs, <c>mv</c>/<c>mw</c>/<c>mx</c> read, write and delete a file.
        /// </summary>
        internal sealed class km
        {
            internal string mm;
            internal string a;
            internal string B;
            internal string b;
            internal string C;
            internal string c;
            internal string mn;
            internal string D;
            internal Func<string> mo;
            internal Func<string, string, kl> mp;
            internal Action<string> mq;
            internal Action<string> mr;
            internal Func<string, string> mv;
            internal Action<string, string> mw;
            internal Action<string> mx;
        }

        /// <summary>A POST's answer: <c>A</c> its HTTP status (0 for none), <c>ml</c> its body, <c>a</c> the error.</summary>
        internal struct kl
        {
            internal int A;
            internal string ml;
            internal string a;
        }

        [DataContract]
        internal sealed class ActivateRequest
        {
            [DataMember(Name = "key")] public string Key { get; set; }
            [DataMember(Name = "organization_id")] public string OrganizationId { get; set; }
            [DataMember(Name = "label")] public string Label { get; set; }
        }

        [DataContract]
        internal sealed class ValidateRequest
        {
            [DataMember(Name = "key")] public string Key { get; set; }
            [DataMember(Name = "organization_id")] public string OrganizationId { get; set; }
            [DataMember(Name = "activation_id")] public string ActivationId { get; set; }
        }

        [DataContract]
        internal sealed class IdReply
        {
            [DataMember(Name = "id")] public string Id { get; set; }
        }

        [DataContract]
        internal sealed class StatusReply
        {
            [DataMember(Name = "status")] public string Status { get; set; }
        }
    }
}
