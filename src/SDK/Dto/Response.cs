/*
 * Envelope every call deserializes into; Success and Message decide whether Data is returned.
 */
using System;
using RestSharp.Deserializers;

namespace taldario.AttachMe
{
    public class AttachMeResponse<T>
    {
        public String ApiLevel { get; set; }
        public long Timestamp { get; set; }
        public bool Success { get; set; }
        public String Message { get; set; }
        public T Data { get; set; }
    }
}
