/*
 * Tests for the NumPad component that render it with bUnit, press its buttons by label or send
 * keys through the static NumPad.OnJSKeydown, then check the raised values, the input field and
 * the button layout. The constructor sets it-IT as the current culture and registers the Radzen
 * services that every test relies on. PickUpValueAsync tests render a RadzenDialog and start the
 * pick on the pad's dispatcher without awaiting it. They then wait for the dialog's input before
 * pressing keys, and await the task only after CONFERMA, ANNULLA, Enter or Escape closes the
 * dialog.
 */
using System.Globalization;
using Bunit;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.DependencyInjection;
using Radzen;
using Radzen.Blazor;
using Xunit;
using ZALVATIA.UI.Blazor.Radzen.Common.Components;

namespace ZALVATIA.UI.Blazor.Radzen.Tests;

/// <summary>
/// OnKeyDownEvent is static, so every test that makes a pad subscribe stays in this class and
/// none of them runs in parallel with another.
/// </summary>
public class NumPadTests : BunitContext
{
    public NumPadTests()
    {
        // Registers DialogService, which PickUpValueAsync and the keyboard test resolve.
        Services.AddRadzenComponents();
        // In Loose mode, JS calls that no test has set up return default values instead of
        // throwing.
        JSInterop.Mode = JSRuntimeMode.Loose;
        // Conversion follows the current culture; it-IT's decimal separator is the pad's ','.
        CultureInfo.CurrentCulture = new CultureInfo("it-IT");
    }

    // The pad drops a key that comes within 50 ms of the last one it took.
    private static void Press<T>(IRenderedComponent<T> host, params string[] keys) where T : IComponent
    {
        foreach (var key in keys)
        {
            // First throws if no button carries the label, so a key missing from the current
            // layout fails the test.
            host.FindAll("button").First(b => b.TextContent.Trim() == key).Click();
            Thread.Sleep(60);
        }
    }

    private static void KeyDown<T>(IRenderedComponent<T> host, params string[] keys) where T : IComponent
    {
        foreach (var key in keys)
        {
            // The returned task is not awaited; the sleep that follows spaces the keys the same
            // way Press does.
            host.InvokeAsync(() => NumPad.OnJSKeydown(new KeyboardEventArgs { Key = key }));
            Thread.Sleep(60);
        }
    }

    /// <summary>
    /// Joins the trimmed labels in document order with single spaces, so a whole layout can be
    /// compared as one string.
    /// </summary>
    private static string Buttons<T>(IRenderedComponent<T> host) where T : IComponent =>
        string.Join(" ", host.FindAll("button").Select(b => b.TextContent.Trim()));

    [Fact]
    public void DigitPad_AppendsDigitsAndComma_BackspaceRemovesLast()
    {
        var raised = new List<string>();
        var pad = Render<NumPad>(p => p.Add(x => x.Visible, true).Add(x => x.Value, "")
            .Add(x => x.ValueChanged, v => raised.Add(v)));

        // The leading "<-" on an empty value still raises "", so the 13 presses give 13 raised
        // values, and the last one removes the trailing ','.
        Press(pad, "<-", "1", "2", "3", "4", "5", "6", "7", "8", "9", "0", ",", "<-");

        Assert.Equal(["", "1", "12", "123", "1234", "12345", "123456", "1234567", "12345678",
            "123456789", "1234567890", "1234567890,", "1234567890"], raised);
        Assert.Equal("1234567890", pad.Find("input").GetAttribute("value"));
    }

    [Fact]
    public void LetterPad_AbcSwapsDigitsForLettersInRowsOfFour_AndBack()
    {
        var pad = Render<NumPad>(p => p.Add(x => x.Visible, true));

        Press(pad, "ABC");

        Assert.Equal("A B C D E F G H I J K L M N O P Q R S T U V W X Y Z ABC . - <- CONFERMA ANNULLA", Buttons(pad));
        Assert.All(pad.FindAll(".rz-row").Skip(1).Take(8), row => Assert.Equal(4, row.Children.Length));

        Press(pad, "ABC");

        Assert.StartsWith("1 2 3 4 5 6 7 8 9 0 ABC , <-", Buttons(pad));
    }

    [Fact]
    public void AlphaEnabledFalse_ShowsNoAbcKey()
    {
        var pad = Render<NumPad>(p => p.Add(x => x.Visible, true).Add(x => x.AlphaEnabled, false));

        Assert.Equal("1 2 3 4 5 6 7 8 9 0 , <- CONFERMA ANNULLA", Buttons(pad));
    }

    [Fact]
    public async Task PickUpValueAsync_ConfirmReturnsTypedValue_CancelReturnsValuePassedIn()
    {
        var dialog = Render<RadzenDialog>();
        var pad = Render<NumPad>();

        // it-IT formats 1.5m as "1,5", which is the three characters cleared by the three "<-"
        // below before "12,5" is typed.
        var picked = pad.InvokeAsync(() => pad.Instance.PickUpValueAsync(1.5m));
        dialog.WaitForAssertion(() => Assert.Equal("1,5", dialog.Find("input").GetAttribute("value")));
        Press(dialog, "<-", "<-", "<-", "1", "2", ",", "5", "CONFERMA");
        Assert.Equal(12.5m, await picked);

        picked = pad.InvokeAsync(() => pad.Instance.PickUpValueAsync(1.5m));
        dialog.WaitForElement("input");
        Press(dialog, "9", "ANNULLA");
        Assert.Equal(1.5m, await picked);

        picked = pad.InvokeAsync(() => pad.Instance.PickUpValueAsync(1.5m));
        dialog.WaitForElement("input");
        // An emptied field confirmed with CONFERMA gives back the value passed in, 1.5m.
        Press(dialog, "<-", "<-", "<-", "CONFERMA");
        Assert.Equal(1.5m, await picked);
    }

    [Fact]
    public async Task PickUpValueAsync_StringTakesEveryKey_OtherTargetsOnlyDigitsCommaAndPoint()
    {
        var dialog = Render<RadzenDialog>();
        var pad = Render<NumPad>();

        var text = pad.InvokeAsync(() => pad.Instance.PickUpValueAsync("1"));
        dialog.WaitForElement("input");
        // With a string target, the letter and symbol keys are appended to "1".
        Press(dialog, "ABC", "Z", "-", ".", "CONFERMA");
        Assert.Equal("1Z-.", await text);

        text = pad.InvokeAsync(() => pad.Instance.PickUpValueAsync<string?>(null));
        dialog.WaitForElement("input");
        Press(dialog, "ABC", "Z", "CONFERMA");
        Assert.Equal("Z", await text);

        var number = pad.InvokeAsync(() => pad.Instance.PickUpValueAsync(7m));
        dialog.WaitForElement("input");
        // With a decimal target, "Z" and "-" are dropped while "." and "," are kept, giving "7.,".
        Press(dialog, "ABC", "Z", "-", ".", "ABC", ",");
        Assert.Equal("7.,", dialog.Find("input").GetAttribute("value"));
        // Cancelling only closes the dialog so the pending task can finish; its result is not
        // checked.
        Press(dialog, "ANNULLA");
        await number;
    }

    [Fact]
    public async Task OnJSKeydown_ReachesOnlyTheOpenDialogsPad_EnterConfirms_EscapeCancels()
    {
        var dialog = Render<RadzenDialog>();
        var pad = Render<NumPad>();
        var dialogService = Services.GetRequiredService<DialogService>();
        // Opens an outer dialog first, so the pad's dialog sits on top; the outer task must still
        // be pending at the end.
        var outer = pad.InvokeAsync(() => dialogService.OpenAsync("Outer", ds => b => b.AddContent(0, "outer")));

        var picked = pad.InvokeAsync(() => pad.Instance.PickUpValueAsync(1m));
        dialog.WaitForElement("input");
        // Escape cancels, so the typed "3" is discarded and 1m comes back.
        KeyDown(dialog, "3", "Escape");
        Assert.Equal(1m, await picked);

        picked = pad.InvokeAsync(() => pad.Instance.PickUpValueAsync(1m));
        dialog.WaitForElement("input");
        KeyDown(dialog, "2", "Enter");
        Assert.Equal(12m, await picked);
        Assert.False(outer.IsCompleted);
    }
}
