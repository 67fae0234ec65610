/*
 * Carries data between a background job and its caller. BackgroundWorkerProgress holds a progress
 * message and an error flag, which default to empty text and no error. BackgroundWorkerResult
 * bundles a success flag, the sender, a payload and two versions.
 */
namespace LANNERIO.DV.Common
{
    public class BackgroundWorkerProgress
    {
        public string text { get; set; }
        public bool error { get; set; }

        public BackgroundWorkerProgress()
        {
            this.text = "";
            this.error = false;
        }
        public BackgroundWorkerProgress(string text, bool error)
        {
            this.text = text;
            this.error = error;
        }
    }

    public class BackgroundWorkerResult
    {
        public bool successful { get; set; }
        public object sender { get; set; }
        public object data { get; set; }
        public Version_t AOCVersion { get; set; }
        public Version_t UDFVersion { get; set; }
    }
}
