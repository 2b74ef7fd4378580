using System;

namespace ga
{
    // The caller's part: signs a URL or logs one install step.
    internal static class Program
    {
        private static int Main(string[] args)
        {
            if (args.Length >= 2 && args.Length <= 4 && args[0] == "sign")
            {
                PulseHttpVerbs verb = args.Length > 2
                    ? (PulseHttpVerbs)Enum.Parse(typeof(PulseHttpVerbs), args[2], true)
                    : PulseHttpVerbs.Get;
                Console.WriteLine(PulseAuthenticationUtils.ToAuthenticatedUrl(args[1], verb, args.Length > 3 ? args[3] : null));
                return 0;
            }
            if (args.Length == 9 && args[0] == "install")
            {
                PulseAuthenticationUtils.LogInstallStep(args[1], args[2], args[3], args[4], args[5], args[6], args[7], args[8]);
                return 0;
            }
            Console.Error.WriteLine("usage: example sign URL [VERB] [POSTDATA]");
            Console.Error.WriteLine("       example install WBID PAGENAME STATUSCODE ZCODE PARTNER CHANNEL APPVERSION PREVIOUSVERSION");
            return 2;
        }
    }
}
