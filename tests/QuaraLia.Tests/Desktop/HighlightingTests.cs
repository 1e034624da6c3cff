using QuaraLia.Services;
using QuaraLia.Services.Highlighting;

namespace QuaraLia.Tests.Desktop;

public class HighlightingTests
{
    [Theory]
    [InlineData("csharp", "var s = @\"C:\\x\"\"y\"; // note", "TypeKeyword=var|String=@\"C:\\x\"\"y\"|Comment=// note")]
    [InlineData("java", "@Override public int size() { return 'x'; }", "Preprocessor=@Override|Keyword=public|TypeKeyword=int|ControlKeyword=return|String='x'")]
    [InlineData("js", "const $el = `a${b}` + 'c' /* d */;", "Keyword=const|String=`a${b}`|String='c'|Comment=/* d */")]
    [InlineData("go", "x := len(`C:\\`) + 1 // n", "Builtin=len|String=`C:\\`|Number=1|Comment=// n")]
    [InlineData("kotlin", "val s: String = \"\"\"a\"b\"\"\" ?: null", "Keyword=val|TypeKeyword=String|String=\"\"\"a\"b\"\"\"|Literal=null")]
    [InlineData("rust", "fn f<'a>(x: &'a str) { println!(\"{}\", '\\''); }", "Keyword=fn|TypeKeyword=str|Keyword=println!|String=\"{}\"|String='\\''")]
    [InlineData("swift", "guard let v = Optional(1.5) else { return nil }", "ControlKeyword=guard|Keyword=let|TypeKeyword=Optional|Number=1.5|ControlKeyword=else|ControlKeyword=return|Literal=nil")]
    public void Tokenizer_for_a_code_block_language_classifies_the_line_without_gaps(string language, string line, string expected)
    {
        var tokens = LanguageDetector.GetTokenizerByLanguageName(language)!.Tokenize(line);

        Assert.Equal(line, string.Concat(tokens.Select(t => line.Substring(t.Start, t.Length))));
        var classified = tokens.Where(t => t.Type != SyntaxTokenType.PlainText).Select(t => $"{t.Type}={line.Substring(t.Start, t.Length)}");
        Assert.Equal(expected, string.Join("|", classified));
    }

    [Theory]
    [InlineData("csharp", typeof(CSharpCompletionProvider))]
    [InlineData("java", typeof(JavaCompletionProvider))]
    [InlineData("js", typeof(JavaScriptCompletionProvider))]
    [InlineData("go", typeof(GoCompletionProvider))]
    [InlineData("kotlin", typeof(KotlinCompletionProvider))]
    [InlineData("rust", typeof(RustCompletionProvider))]
    [InlineData("swift", typeof(SwiftCompletionProvider))]
    public void Provider_offers_document_names_before_keywords_and_only_names_after_a_dot(string language, Type providerType)
    {
        var provider = (ICompletionProvider)Activator.CreateInstance(providerType)!;
        var tokenizer = LanguageDetector.GetTokenizerByLanguageName(language)!;
        const string code = "// fooComment\nfooBar = \"fooString\"\n";

        var typed = provider.GetCompletions(code + "fo", code.Length + 2, CompletionTrigger.Typing, tokenizer.Tokenize(code + "fo"))
            .Select(i => i.Label).ToList();
        var dotted = provider.GetCompletions(code + "fooBar.", code.Length + 7, CompletionTrigger.Dot, tokenizer.Tokenize(code + "fooBar."))
            .Select(i => i.Label).ToList();

        Assert.True(typed.IndexOf("fooBar") is >= 0 and var name && name < typed.IndexOf("for"), string.Join(",", typed));
        Assert.DoesNotContain("fooComment", typed);
        Assert.DoesNotContain("fooString", typed);
        Assert.Equal(["fooBar"], dotted);
    }
}
