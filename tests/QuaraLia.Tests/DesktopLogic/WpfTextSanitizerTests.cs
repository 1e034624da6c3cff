using QuaraLia.Infrastructure;
using Xunit;

namespace QuaraLia.Tests.DesktopLogic;

// Nothing in the desktop calls WpfTextSanitizer yet: text bound into WPF or written to XML is to pass through it.
public class WpfTextSanitizerTests
{
    [Fact]
    public void Control_characters_are_dropped_but_tab_and_line_breaks_are_kept()
    {
        Assert.Equal("ab\tc\r\nd", WpfTextSanitizer.Sanitize("a\u0000b\tc\u0085\r\n\u007Fd\uFFFF"));
    }

    [Fact]
    public void Clean_text_comes_back_as_the_same_instance()
    {
        var text = "plain text \U0001F600";

        Assert.Same(text, WpfTextSanitizer.Sanitize(text));
    }

    [Fact]
    public void Lone_surrogates_and_plane_end_noncharacters_are_dropped_while_valid_pairs_stay()
    {
        Assert.Equal("x\U0001F600y", WpfTextSanitizer.Sanitize("x\uD83D\U0001F600\uDE00y"));
        Assert.Equal("ab", WpfTextSanitizer.Sanitize("a\U0001FFFEb"));
        Assert.Equal("ab", WpfTextSanitizer.Sanitize("a\U0010FFFFb"));
    }
}
