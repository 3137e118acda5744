// Stand-in for the NuGet package FluentEmail.Razor (not served by the registry here).
// Renders FluentEmail templates with the RazorLight package (in-memory templates, compiled once per template text).
// The consuming app needs <PreserveCompilationContext>true</PreserveCompilationContext> so RazorLight can compile.
using System.Security.Cryptography;
using System.Text;
using FluentEmail.Core.Interfaces;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using RazorLight;

namespace FluentEmail.Razor;

public static class FluentEmailRazorBuilderExtensions
{
    public static FluentEmailServicesBuilder AddRazorRenderer(this FluentEmailServicesBuilder builder)
    {
        builder.Services.TryAdd(ServiceDescriptor.Singleton<ITemplateRenderer, RazorRenderer>());
        return builder;
    }
}

public class RazorRenderer : ITemplateRenderer
{
    // HTML templates get Razor's HTML encoding of @-expressions; plain-text ones must not.
    private readonly Lazy<RazorLightEngine> _htmlEngine = new(() => BuildEngine(true));
    private readonly Lazy<RazorLightEngine> _textEngine = new(() => BuildEngine(false));

    public string Parse<T>(string template, T model, bool isHtml = true)
    {
        return ParseAsync(template, model, isHtml).GetAwaiter().GetResult();
    }

    public async Task<string> ParseAsync<T>(string template, T model, bool isHtml = true)
    {
        var engine = isHtml ? _htmlEngine.Value : _textEngine.Value;
        // RazorLight itself turns an anonymous model (and anonymous members) into an ExpandoObject.
        return await engine.CompileRenderStringAsync(Hash(template), template, model).ConfigureAwait(false);
    }

    private static RazorLightEngine BuildEngine(bool encode)
    {
        var builder = new RazorLightEngineBuilder()
            .UseNoProject()
            .UseMemoryCachingProvider();
        if (!encode)
        {
            builder = builder.DisableEncoding();
        }
        return builder.Build();
    }

    private static string Hash(string template)
    {
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(template ?? string.Empty)));
    }
}
