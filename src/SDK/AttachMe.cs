/*
 * Wraps a REST API in typed calls. Each public method builds a RestRequest and passes it to
 * Execute. Execute lets RestSharp sign the request through the Authenticator set on the client,
 * then deserializes the body into an AttachMeResponse envelope. Most callers then check that
 * envelope with EvaluateRestResponse before returning its Data. The constructor sets up the client
 * and authenticator, which every call depends on.
 */
using System;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using RestSharp;

namespace taldario.AttachMe
{
    public class AttachMe
    {
        /// <summary>
        /// Shared by every call; request paths such as "test" are resolved against the endpoint
        /// given at construction.
        /// </summary>
        private RestClient client;
        private String apiKey = "";
        private String apiSecret = "";

        public AttachMe(String apiKey, String apiSecret, String apiEndpoint)
        {
            this.apiKey = apiKey;
            this.apiSecret = apiSecret;
            this.client = new RestClient(apiEndpoint);
            // Setting the authenticator on the client means every request sent through it gets
            // signed headers without any work at the call sites.
            this.client.Authenticator = new Authenticator(apiKey, apiSecret);
        }

        public AttachMe(String apiKey, String apiSecret)
            : this(apiKey, apiSecret, "https://service.example/api/v1/")
        { }

        public bool TestApi()
        {
            var request = new RestRequest("test", Method.GET);

            var restResponse = Execute<Object>(request);

            // Returns false instead of throwing when the envelope is missing or reports failure,
            // but a transport error still throws from Execute.
            return restResponse != null && restResponse.Success;
        }

        /**
         * Get the User Quota for the authenticated User
         * 
         * @return User Quota
         */
        public Quota GetUserQuotas()
        {
            return GetUserQuotas(apiKey);
        }

        public Quota GetUserQuotas(String userId)
        {
            var request = new RestRequest("user/me/quotas", Method.GET);

            var restResponse = Execute<Quota>(request);
            EvaluateRestResponse(restResponse);

            return restResponse.Data;
        }

        /// <summary>
        /// Turns a null envelope (no body, or a body that did not deserialize) into a WebException,
        /// and a Success of false into one that carries the server's Message.
        /// </summary>
        private void EvaluateRestResponse<T>(AttachMeResponse<T> restResponse)
        {
            if (restResponse == null){
                throw new WebException("Error sending request.");
            }
            if (!restResponse.Success){
                throw new WebException("Error during the request: " + restResponse.Message);
            }
        }
        public Attachment UploadAttachment(String file)
        {
            return UploadAttachment(new String[] {file});
        }
        public Attachment UploadAttachment(String[] files)
        {
            var request = new RestRequest("attachment", Method.POST);
            foreach (var file in files)
            {
                // All paths are checked before anything is sent, so one missing file aborts the
                // whole upload.
                if (!File.Exists(file))
                    throw new FileNotFoundException("Could not find file: " + file);
                // The form part is named by the file name without its directory, so two paths that
                // end in the same file name give parts with the same name.
                request.AddFile(Path.GetFileName(file), file);
            }
            Console.WriteLine("Querying: " + this.client.BuildUri(request));
            {
                var restResponse = Execute<Attachment>(request);
                EvaluateRestResponse(restResponse);

                return restResponse.Data;
            }
        }
        private AttachMeResponse<T> Execute<T>(RestRequest request) where T : new()
        {
            // The whole body is deserialized as the envelope, with the caller's T as the type of
            // its Data.
            var restResponse = client.Execute<AttachMeResponse<T>>(request);
            // Failures recorded by RestSharp are rethrown as ApplicationException, with the cause
            // kept as the inner exception.
            if (restResponse.ErrorException != null)
            {
                const string message = "Error retrieving response.  Check inner details for more info.";
                throw new ApplicationException(message, restResponse.ErrorException);
            }
            return restResponse.Data;
        }

    }
}
