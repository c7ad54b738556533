using System.Collections.Generic;

namespace FenviZa.Client.Local
{
    public sealed class UploadProgress
    {
        public long Sent;
        public long Total;
        public UploadProgress(long sent, long total) { Sent = sent; Total = total; }
    }

    // What an upload produced: each file maps to the id returned for it.
    public sealed class UploadedResult
    {
        public string ArtifactId;
        public string ReadmeId;
        public readonly List<KeyValuePair<DeliveryFile, string>> Previews =
            new List<KeyValuePair<DeliveryFile, string>>();

        // True only when every file the plan sends has an id.
        public bool Covers(DeliveryPlan plan)
        {
            // The artifact id is always required, and a plan that cannot deliver is never covered.
            if (plan == null || !plan.CanDeliver || ArtifactId == null) return false;
            // A readme id is needed only when the plan has a readme.
            if (plan.Readme != null && ReadmeId == null) return false;
            foreach (var f in plan.Previews) if (IdOf(f) == null) return false;
            return true;
        }

        // Slot file → its returned id; null when that file never got one.
        public string IdOf(DeliveryFile f)
        {
            if (f == null) return null;
            // Artifact and readme are matched by slot alone. Previews are matched by reference
            // only, so an equal but separate DeliveryFile gets null.
            if (f.Slot == "artifact") return ArtifactId;
            if (f.Slot == "readme") return ReadmeId;
            foreach (var kv in Previews)
                if (object.ReferenceEquals(kv.Key, f)) return kv.Value;
            return null;
        }
    }

    public sealed class DeliveryExit
    {
        public string Status = "completed";
        public long DurationS;
        public int Turns = 1;
    }
}
