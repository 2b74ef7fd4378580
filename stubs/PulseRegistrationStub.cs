// Stand-in for the Pulse registration service, which can't be had here: it checks each request's
// authid and hash the way PulseAuthentication makes them and prints the install step it got.
using System;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json;

namespace ga
{
    internal sealed class PulseRegistrationStub
    {
        // The key pair that PulseAuthenticationUtils signs with.
        private const string SecretKey = "YOUR_SECRET_KEY";
        private const string KeyId = "YOUR_KEY_ID";

        private readonly HttpListener _listener = new HttpListener();

        internal PulseRegistrationStub(int port)
        {
            _listener.Prefixes.Add("http://+:" + port + "/");
            _listener.Start();
        }

        // Answers one request; returns the install step when its signature holds, else null.
        internal InstallTrackingInfo Serve()
        {
            HttpListenerContext context = _listener.GetContext();
            HttpListenerRequest request = context.Request;
            string body;
            using (StreamReader reader = new StreamReader(request.InputStream, Encoding.UTF8))
            {
                body = reader.ReadToEnd();
            }
            string hashData = request.HttpMethod + "\n" + request.Url.AbsolutePath + "\n" + body + "\n" + request.QueryString["timestamp"];
            string hash = Convert.ToBase64String(
                new HMACSHA256(Encoding.UTF8.GetBytes(SecretKey)).ComputeHash(Encoding.UTF8.GetBytes(hashData)));
            InstallTrackingInfo step = null;
            if (request.QueryString["authid"] == KeyId && request.QueryString["hash"] == hash)
            {
                step = JsonConvert.DeserializeObject<InstallTrackingInfo>(body);
                Console.WriteLine("{0} {1}: GUID={2} StepIdentifier={3}", request.HttpMethod, request.Url.AbsolutePath, step.GUID, step.StepIdentifier);
                foreach (var pair in step.KeyValuePairs)
                {
                    Console.WriteLine("  {0}={1}", pair.Key, pair.Value);
                }
            }
            else
            {
                context.Response.StatusCode = 401;
                Console.WriteLine("{0} {1}: 401, authid or hash does not hold", request.HttpMethod, request.Url.AbsolutePath);
            }
            context.Response.Close();
            return step;
        }

        private static void Main(string[] args)
        {
            PulseRegistrationStub stub = new PulseRegistrationStub(int.Parse(args[0]));
            Console.WriteLine("Pulse registration stand-in listening on port " + args[0]);
            while (true)
            {
                stub.Serve();
            }
        }
    }
}
