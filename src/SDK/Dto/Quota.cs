/*
 * User quota limits, read from the Data of the quotas call.
 */
using RestSharp;

namespace taldario.AttachMe
{
    public class Quota
    {
       public int UploadSize { get; set; }
       public int ExpireDays { get; set; }
    }
}
