/*
 * Tests three groups of contract rules. The first is the notification template renderer: which
 * tokens are allowed, how they are filled, and the length limits on templates and on filled
 * values. The second is how a certificate authority rejection derives its code from an ACME error
 * URN and cleans its detail text. The third is lookup of target types in the plugin manifest
 * catalog, along with counts and completeness checks over every entry.
 */
using ControlPlane.Core.Contracts;
using ControlPlane.Core.Contracts.Plugins;
using ControlPlane.Core.Notifications;

namespace ControlPlane.Core.Tests;

public sealed class ContractRuleTests
{
    private static readonly NotificationTemplateRenderer Renderer = new();

    [Fact]
    public void RenderFillsTokensOnceAndMarksTheDateUtc()
    {
        // The title itself contains "{{detail}}", the detail is null, and the creation time has
        // Local kind; each of these is checked in the rendered output.
        var model = new NotificationTemplateModel("Expiring {{detail}}", null!, "High", "cert.expiring", null, "42",
            new DateTime(2030, 1, 2, 3, 4, 5, DateTimeKind.Local));
        var rendered = Renderer.Render("[{{ severity }}] {{title}}", "{{entityType}}#{{entityId}} {{detail}} at {{createdAtUtc}}", model);

        // The title's embedded "{{detail}}" stays literal, so filled values are not scanned again.
        // The null entity type and detail render as empty, giving "#42" and two spaces. The Local
        // time keeps its clock values but is written with a Z suffix, so it is relabelled as UTC
        // rather than converted.
        Assert.Equal(new RenderedNotification("[High] Expiring {{detail}}", "#42  at 2030-01-02T03:04:05.0000000Z"), rendered);
    }

    /// <summary>
    /// In order: a blank subject, an empty body, a line break in the subject, a capitalised token
    /// name, an unknown token, a token name starting with a digit, and an unclosed token. Validate
    /// and Render refuse each of them.
    /// </summary>
    [Theory]
    [InlineData(" ", "b", "asunto de la plantilla es requerido")]
    [InlineData("s", "", "cuerpo de la plantilla es requerido")]
    [InlineData("a\nb", "b", "saltos de línea")]
    [InlineData("{{Title}}", "b", "'{{Title}}' no está permitido")]
    [InlineData("s", "{{secret}}", "'{{secret}}' no está permitido")]
    [InlineData("{{1x}}", "b", "mal formado")]
    [InlineData("s", "{{ title }", "mal formado")]
    public void InvalidTemplateIsReported(string subject, string body, string error)
    {
        var validation = Renderer.Validate(subject, body);
        Assert.False(validation.IsValid);
        Assert.Contains(error, validation.Error);
        Assert.Throws<NotificationTemplateException>(() => Renderer.Render(subject, body, Model("t", "d")));
    }

    [Fact]
    public void TemplateAndRenderedLengthsAreBounded()
    {
        // A subject of up to 300 characters and a body of up to 8000 pass validation; one
        // character more in either fails.
        Assert.True(Renderer.Validate(new string('s', 300), new string('b', 8000)).IsValid);
        Assert.False(Renderer.Validate(new string('s', 301), "b").IsValid);
        Assert.False(Renderer.Validate("s", new string('b', 8001)).IsValid);

        const string subject = "{{title}}{{title}}", body = "{{detail}}{{detail}}";
        // Each token appears twice, so a 300-character title renders a 600-character subject,
        // which is accepted. A 301-character title (602 rendered characters) throws, as do an
        // 8001-character detail and a title containing a line break.
        Assert.Equal(600, Renderer.Render(subject, body, Model(new string('t', 300), new string('d', 8000))).Subject.Length);
        Assert.Throws<NotificationTemplateException>(() => Renderer.Render(subject, body, Model(new string('t', 301), "d")));
        Assert.Throws<NotificationTemplateException>(() => Renderer.Render(subject, body, Model("t", new string('d', 8001))));
        Assert.Throws<NotificationTemplateException>(() => Renderer.Render(subject, body, Model("line\nbreak", "d")));
    }

    /// <summary>
    /// Only "badCSR" yields a code. A capitalised token, a two-character token, an extra colon
    /// segment, text before the URN prefix and a null type all give a null code.
    /// </summary>
    [Theory]
    [InlineData("urn:ietf:params:acme:error:badCSR", "badCSR")]
    [InlineData("urn:ietf:params:acme:error:BadCSR", null)]
    [InlineData("urn:ietf:params:acme:error:ab", null)]
    [InlineData("urn:ietf:params:acme:error:badCSR:more", null)]
    [InlineData("x-urn:ietf:params:acme:error:badCSR", null)]
    [InlineData(null, null)]
    public void RejectionCodeIsTheAcmeUrnToken(string? type, string? code) =>
        Assert.Equal(code, new CertificateAuthorityRejectedException("rejected", type!, "d").Code);

    [Fact]
    public void RejectionDetailDropsControlCharactersTrimsAndCaps()
    {
        // Control characters are removed rather than replaced, so "bad\r\nC\tSR" becomes "badCSR".
        // Whitespace-only or null detail becomes null, and longer text is trimmed and then cut to
        // 200 characters.
        Assert.Equal("badCSR", Detail("bad\r\nC\tSR"));
        Assert.Null(Detail(" \r\n "));
        Assert.Null(Detail(null));
        Assert.Equal(new string('x', 200), Detail("  " + new string('x', 250)));

        static string? Detail(string? d) => new CertificateAuthorityRejectedException("rejected", "t", d!).Detail;
    }

    [Theory]
    [InlineData("NGINX", "filereload", "Nginx")]
    [InlineData("cisco-ios", "cisco", "Cisco-IOS")]
    public void TargetTypeIsFoundWithItsPluginIgnoringCase(string code, string pluginId, string targetCode)
    {
        // The lookup ignores case and returns the catalog's own spelling of the code together with
        // the plugin that owns it.
        var found = PluginManifestCatalog.FindTargetType(code);
        Assert.Equal((pluginId, targetCode), (found?.PluginId, found?.Target.Code));
    }

    [Fact]
    public void CatalogCodesAreUniqueAndUnknownCodesFindNothing()
    {
        Assert.Null(PluginManifestCatalog.FindTargetType("Sneakernet"));
        Assert.Null(PluginManifestCatalog.FindTargetType(null!));
        // The catalog holds 14 distinct plugin ids and 17 target type codes that stay distinct
        // even when case is ignored.
        Assert.Equal(14, PluginManifestCatalog.All.DistinctBy(p => p.PluginId).Count());
        Assert.Equal(17, PluginManifestCatalog.AllTargetTypes.DistinctBy(t => t.Code.ToUpperInvariant()).Count());
        // Every target type has no null entries among its configuration and credential fields, and
        // it declares at least one capability.
        Assert.All(PluginManifestCatalog.AllTargetTypes, t => Assert.DoesNotContain(null, t.ConfigFields.Concat(t.CredentialFields)));
        Assert.All(PluginManifestCatalog.AllTargetTypes, t => Assert.NotEmpty(t.Capabilities));
    }

    private static NotificationTemplateModel Model(string title, string detail) =>
        new(title, detail, "Low", "t", null, null, DateTime.UnixEpoch);
}
