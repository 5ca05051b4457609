// The README's examples of the two libraries, kept compiling in the solution.
using System;
using System.Net.Http;
using Obnovel.Libraries.APILib.Requests;
using Obnovel.Libraries.Utility;
using Obnovel.Libraries.Utility.Conversions;

// ObnovelLibrariesUtility: a short code for a date, and a URL-safe token.
var codes = new SymbolAlphabetDateTimeEncoder("0123456789ABCDEFGHJKLMNPQRSTUVWXYZ");
string code = codes.Encode(new DateTime(2026, 12, 13), 6);
Console.WriteLine($"{code} -> {codes.Decode(code):d}, token {"SN-0001".Base64Encode()}");

// ObnovelLibraries: a JSON request that names its application and language.
if (args.Length > 0)
{
    var request = new AuthenticatedRequest(Guid.NewGuid(), "X-App-Id") { RequestedLanguage = "en-US" };
    request.SetJsonContent(new { Serial = "SN-0001" });
    using var http = new HttpClient();
    Console.WriteLine((await request.PerformAsync(HttpMethod.Post, args[0], http)).StatusCode);
}
