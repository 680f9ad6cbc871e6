// Stand-in for the host's inline-script tag helper: gives each inline script a nonce that the
// request's Content-Security-Policy allows.
using System.Security.Cryptography;
using BTCPayServer.Security;
using Microsoft.AspNetCore.Razor.TagHelpers;

namespace BTCPayServer.Abstractions.TagHelpers;

[HtmlTargetElement("script")]
public class CSPInlineScriptTagHelper(ContentSecurityPolicies policies) : TagHelper
{
    public override void Process(TagHelperContext context, TagHelperOutput output)
    {
        if (output.Attributes.ContainsName("src"))
            return;
        var nonce = Convert.ToBase64String(RandomNumberGenerator.GetBytes(16));
        output.Attributes.SetAttribute("nonce", nonce);
        policies.Add("script-src", $"'nonce-{nonce}'");
    }
}
