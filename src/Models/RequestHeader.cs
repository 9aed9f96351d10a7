namespace TORLANEX.PublicApiDemoForm.Models
{
    /// <summary>
    /// One request header; settable so that a grid can edit it.
    /// </summary>
    public class RequestHeader
    {
        public string HeaderTitle { get; set; }

        public string HeaderValue { get; set; }
    }
}
