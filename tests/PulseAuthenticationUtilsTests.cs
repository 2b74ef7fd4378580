using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using Microsoft.Win32;
using Xunit;

namespace ga
{
    public class PulseAuthenticationUtilsTests
    {
        // Written as the code writes it: Mono caches an opened key by that spelling, and a removal under another keeps it.
        private const string FenteTo = @"Software\\Earth Networks\\FenteTo\\";
        private const int Port = 18765;
        private static readonly PulseRegistrationStub Stub = new PulseRegistrationStub(Port);

        public PulseAuthenticationUtilsTests()
        {
            WebRequest.DefaultWebProxy = new WebProxy("http://127.0.0.1:" + Port);
        }

        [Theory]
        [InlineData(PulseHttpVerbs.Get, "GET", null)]
        [InlineData(PulseHttpVerbs.Post, "POST", "{\"a\":1}")]
        public void SignedUrlKeepsItsParametersAndAddsAHashThatVerifies(PulseHttpVerbs verb, string method, string postData)
        {
            Uri signed = new Uri(PulseAuthenticationUtils.ToAuthenticatedUrl(
                "http://example.test/a/b?x=1&&flag&y=two%20words", verb, postData));

            Assert.Equal("http://example.test/a/b", signed.GetLeftPart(UriPartial.Path));
            Dictionary<string, string> query = signed.Query.TrimStart('?').Split('&')
                .Select(p => p.Split('=')).ToDictionary(p => p[0], p => Uri.UnescapeDataString(p[1]));
            Assert.Equal(new[] { "x", "y", "authid", "timestamp", "hash" }, query.Keys);
            Assert.Equal("1", query["x"]);
            Assert.Equal("two words", query["y"]);
            Assert.Equal("YOUR_KEY_ID", query["authid"]);
            Assert.InRange(long.Parse(query["timestamp"]), DateTimeOffset.UtcNow.ToUnixTimeSeconds() - 60, DateTimeOffset.UtcNow.ToUnixTimeSeconds() + 1);
            byte[] expected = new HMACSHA256(Encoding.UTF8.GetBytes("YOUR_SECRET_KEY")).ComputeHash(
                Encoding.UTF8.GetBytes(method + "\n/a/b\n" + postData + "\n" + query["timestamp"]));
            Assert.Equal(Convert.ToBase64String(expected), query["hash"]);
        }

        [Fact]
        public void EachInstallStepReachesTheServiceWithTheRegistryValues()
        {
            using (RegistryKey setup = Registry.CurrentUser.CreateSubKey(FenteTo + "Setup"))
            using (RegistryKey reg = Registry.CurrentUser.CreateSubKey(FenteTo + "Reg"))
            {
                setup.SetValue("ICT", "Springfield");
                setup.SetValue("ICN", "Freedonia");
                reg.SetValue("WXID", "reg-42");
            }
            try
            {
                foreach (var code in new[] { new[] { "5", "Install Start" }, new[] { "1", "Install Completed" }, new[] { "3", "Uninstall Completed" } })
                {
                    InstallTrackingInfo step = LogInstallStep(code[0]);
                    Assert.Equal(code[1], step.StepIdentifier);
                    Assert.Equal(new[] { "Z1", "Acme", "web", "2.0", "YOUR_APPLICATION_ID" },
                        new[] { step.ZCode, step.Partner, step.Channel, step.ApplicationVersion, step.ApplicationId });
                    Assert.Equal(new[] { "PageName=Welcome", "PreviousVersion=1.9", "City=Springfield", "Country=Freedonia", "RegistrationId=reg-42" },
                        step.KeyValuePairs.Select(p => p.Key + "=" + p.Value));
                }
            }
            finally
            {
                RemoveRegistryKeys();
            }
        }

        [Fact]
        public void StepWithoutRegistryValuesOrAKnownStatusCodeSaysSo()
        {
            RemoveRegistryKeys();

            InstallTrackingInfo step = LogInstallStep("42");

            Assert.Equal("invalid status code", step.StepIdentifier);
            Assert.Equal(new[] { "City=UnKnown", "Country=Unknown", "RegistrationId=" },
                step.KeyValuePairs.Skip(2).Select(p => p.Key + "=" + p.Value));
        }

        private static InstallTrackingInfo LogInstallStep(string statusCode)
        {
            Task<InstallTrackingInfo> served = Task.Run(() => Stub.Serve());
            PulseAuthenticationUtils.LogInstallStep("wb-" + statusCode, "Welcome", statusCode, "Z1", "Acme", "web", "2.0", "1.9");
            Assert.True(served.Wait(5000), "the step did not reach the service");
            Assert.NotNull(served.Result);
            Assert.Equal("wb-" + statusCode, served.Result.GUID);
            return served.Result;
        }

        private static void RemoveRegistryKeys()
        {
            Registry.CurrentUser.DeleteSubKeyTree(FenteTo + "Setup", false);
            Registry.CurrentUser.DeleteSubKeyTree(FenteTo + "Reg", false);
        }
    }
}
