/*
 * A keypad that edits a string value from physical key presses, shown inside a Radzen dialog.
 * PickUpValueAsync opens a dialog holding a second NumPad and cascades to it a keydown flag and
 * the target type. On first render that inner pad asks the browser script for a window keydown
 * listener and subscribes to the static OnKeyDownEvent, which OnJSKeydown raises for each
 * forwarded key. OnKeydown edits Value and reports it through ValueChanged, which writes back into
 * PickUpValueAsync's local string. Enter or Escape closes the dialog, and Dispose unsubscribes the
 * pad.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using Radzen;
using Radzen.Blazor;
using System.Linq.Expressions;

namespace ZALVATIA.UI.Blazor.Radzen.Common.Components
{
    public partial class NumPad : IDisposable
    {
        /// <summary>
        /// Close on this service completes the OpenAsync call that PickUpValueAsync awaits.
        /// </summary>
        [Inject]
        private DialogService? _dialogService { get; set; }
        [Inject]
        private IJSRuntime? _jsRuntime { get; set; }

        /// <summary>
        /// The 26 uppercase letters A to Z, built from char codes 65 to 90 and split into rows by
        /// GetRows.
        /// </summary>
        private readonly char[] letters = Enumerable.Range(65, 26).Select(x => (char)x).ToArray();
        private bool _alphaEnabled = true;
        private bool _alphaActive;


        /// <summary>
        /// Starts at MinValue so the first key always passes the 50 ms check in OnKeydown.
        /// </summary>
        private DateTime _lastKeyDown = DateTime.MinValue;

        [Parameter]
        public bool Visible { get; set; }
        [Parameter]
        public bool AlphaEnabled { get => _alphaEnabled; set => _alphaEnabled = value; }
        [Parameter]
        public string Value { get; set; }
        [Parameter]
        public EventCallback<string> ValueChanged { get; set; }
        [Parameter]
        public Expression<Func<string>> ValueExpression { get; set; }

        /// <summary>
        /// Cascaded as true by the dialog content built in PickUpValueAsync; only pads that receive
        /// true listen for keys.
        /// </summary>
        [CascadingParameter]
        private bool KeydownAbilitato { get; set; }

        /// <summary>
        /// Cascaded target type: when it is string any forwarded key is appended, otherwise only
        /// digits and separators.
        /// </summary>
        [CascadingParameter]
        private Type? Type { get; set; }

        /// <summary>
        /// Static, so each key forwarded from the browser reaches every NumPad that subscribed; a pad
        /// unsubscribes when it is disposed, so pads of closed dialogs take no keys.
        /// </summary>
        public static event Action<KeyboardEventArgs> OnKeyDownEvent;

        protected override async Task OnAfterRenderAsync(bool firstRender)
        {
            if (firstRender)
            {
                if (KeydownAbilitato)
                {
                    // Adds the window keydown listener from the markup script, which forwards only
                    // Backspace, Enter, Escape, '.', ',', letters and digits to OnJSKeydown.
                    await _jsRuntime.InvokeVoidAsync("abilitaKeyDown");
                    // The static event keeps a reference to this instance through the handler, so
                    // Dispose must remove it.
                    OnKeyDownEvent += OnKeydown;
                }

                await base.OnAfterRenderAsync(firstRender);
            }
        }

        private async Task SetupUI()
        {
            await _jsRuntime.InvokeVoidAsync("setupUI");
        }

        public async Task<T> PickUpValueAsync<T>(T value)
        {
            T _value = value;
            // Also stored here so it can be cascaded to the pad inside the dialog.
            Type = typeof(T);

            // A null value gives a null string; Backspace then leaves it null, and the first
            // appended key becomes the whole string.
            string _value_string = value?.ToString();

            KeydownAbilitato = true;

            RenderFragment<DialogService> multiContent = (DialogService ds) => builder =>
            {
                builder.OpenComponent<RadzenStack>(0);
                builder.AddAttribute(1, "AlignItems", AlignItems.Center);
                builder.AddAttribute(2, "Gap", "2rem");
                builder.AddAttribute(3, "ChildContent", (RenderFragment)(stackBuilder =>
                {
                    stackBuilder.OpenComponent<CascadingValue<bool>>(4);
                    stackBuilder.AddAttribute(5, "Value", KeydownAbilitato);
                    stackBuilder.AddAttribute(6, "ChildContent", (RenderFragment)(keydownBuilder =>
                    {
                        keydownBuilder.OpenComponent<CascadingValue<System.Type>>(7);
                        keydownBuilder.AddAttribute(8, "Value", Type);
                        keydownBuilder.AddAttribute(9, "ChildContent", (RenderFragment)(typeBuilder =>
                        {
                            typeBuilder.OpenComponent<NumPad>(10);
                            typeBuilder.AddAttribute(11, "Visible", true);
                            typeBuilder.AddAttribute(12, "Value", _value_string);
                            // Edits in the dialog's pad reach this captured local, which the
                            // conversion after the dialog reads.
                            typeBuilder.AddAttribute(13, "ValueChanged", EventCallback.Factory.Create<string>(this, newValue => _value_string = newValue));
                            typeBuilder.AddAttribute(14, "ValueExpression", (Expression<Func<string>>)(() => _value_string));
                            typeBuilder.CloseComponent();
                        }));
                        keydownBuilder.CloseComponent();
                    }));
                    stackBuilder.CloseComponent();
                }));
                builder.CloseComponent();
            };

            // Enter closes with true and Escape with false; the dialog's own Escape handling is
            // off, so Escape goes only through OnKeydown.
            if (await _dialogService.OpenAsync("Logistica multipla", multiContent, new DialogOptions() { ShowTitle = false, Style = "min-height:auto;min-width:auto;width:auto", CloseDialogOnEsc = false }))
            {
                // Conversion follows the current culture, so the decimal separator depends on it.
                try
                {
                    // For example, with T as byte, "300" throws OverflowException, which is
                    // caught, so the passed-in value is kept.
                    _value = (T)Convert.ChangeType(_value_string, typeof(T));
                }
                catch (Exception ex) when (ex is FormatException or OverflowException)
                {
                }
            }

            // Cancelling, or confirming an empty or unparsable string, returns the value that was passed in.
            return _value;
        }

        [JSInvokable]
        public static void OnJSKeydown(KeyboardEventArgs args)
        {
            // Each subscribed pad receives the same key; with no subscriber nothing happens.
            OnKeyDownEvent?.Invoke(args);
        }

        public async void OnKeydown(KeyboardEventArgs args)
        {
            // Keys arriving within 50 ms of the last accepted key are dropped: accepted at 0 ms, a
            // key at 30 ms is ignored and one at 60 ms is taken.
            if (DateTime.Now - _lastKeyDown >= TimeSpan.FromMilliseconds(50))
            {
                switch (args.Key)
                {
                    case "Backspace":
                        if (!string.IsNullOrEmpty(Value))
                        {
                            // Drops the last character, so "12." becomes "12".
                            Value = Value.Substring(0, Value.Length - 1);
                        }

                        // Raised even when nothing was removed, so the parent always gets the
                        // current text.
                        ValueChanged.InvokeAsync(Value).Wait();
                        await InvokeAsync(StateHasChanged);
                        break;

                    case "Enter":
                        _dialogService.Close(true);
                        break;

                    case "Escape":
                        _dialogService.Close(false);
                        break;

                    default:
                        // For a decimal target "A" is ignored, while both ',' and '.' are appended
                        // and the conversion decides whether they parse.
                        if (Type == typeof(string))
                        {
                            Value += args.Key;
                        }
                        else
                        {
                            if (char.IsDigit(args.Key[0]) || args.Key == "," || args.Key == ".")
                            {
                                Value += args.Key;
                            }
                        }

                        ValueChanged.InvokeAsync(Value).Wait();
                        await InvokeAsync(StateHasChanged);
                        break;
                }

                // Updated only for accepted keys, so dropped keys do not extend the window.
                _lastKeyDown = DateTime.Now;
            }

        }

        public void Dispose()
        {
            // Removing a handler that was never added leaves the event unchanged, so pads that
            // never subscribed dispose without effect.
            OnKeyDownEvent -= OnKeydown;
        }

        /// <summary>
        /// Yields the letters in chunks of itemsPerRow, with a shorter last chunk: 7 gives rows of
        /// 7, 7, 7 and 5. itemsPerRow must be positive, since i only grows by that amount.
        /// </summary>
        private IEnumerable<IEnumerable<char>> GetRows(int itemsPerRow)
        {
            int i = 0;

            while (i < letters.Length)
            {
                yield return letters.Skip(i).Take(itemsPerRow);

                i += itemsPerRow;
            }
        }
    }
}
