/*
 * Upload result: where the attachment lives and its expiry, as text.
 */
using System;
using RestSharp;

namespace taldario.AttachMe
{
    public class Attachment
    {
        public String Url { get; set; }
        public String Expires { get; set; }
    }
}
