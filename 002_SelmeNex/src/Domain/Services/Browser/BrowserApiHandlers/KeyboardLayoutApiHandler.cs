/*
 * Exposes keyboard layout calls to the browser under the name "keyboardLayout", mapping each
 * method name to a handler, and forwards the layout service's LayoutIdChanged events so the page
 * learns of layout switches without polling.
 */
using System;
using System.Collections.Generic;
using SelmeNex.Domain.Interfaces;
using SelmeNex.Domain.Services.Browser.BrowserApiHandlers.Common;
using SelmeNex.Domain.Services.Browser.BrowserApiHandlers.Common.MethodHandlers;

namespace SelmeNex.Domain.Services.Browser.BrowserApiHandlers
{
    public class KeyboardLayoutApiHandler : Common.BrowserApiHandler
    {
        private readonly IReplayUIThread _ui;
        private readonly IKeyboardLayoutService _keyboardLayoutService;

        public KeyboardLayoutApiHandler(
            IReplayUIThread ui,
            IKeyboardLayoutService keyboardLayoutService)
        {
            // The layout service must be present, because the subscription below dereferences it
            // as soon as the constructor runs.
            if (keyboardLayoutService == null) throw new ArgumentNullException(nameof(keyboardLayoutService));
            _ui = ui;
            _keyboardLayoutService = keyboardLayoutService;

            // The ID is wrapped in an anonymous object, so the browser receives an object with a
            // layoutId property rather than a bare string.
            _keyboardLayoutService.LayoutIdChanged += (sender, layoutId) => RaiseEvent("layoutChanged", new { layoutId });
        }

        public override string Name => "keyboardLayout";

        protected override IReadOnlyDictionary<string, IBrowserApiHandler> CreateMethodHandlers() => new Dictionary<string, IBrowserApiHandler>
        {
            ["getLayouts"] = new GenericResBrowserApiHandler<KeyboardLayout[]>(() => new KeyboardLayout[0]),
            ["getLayout"] = new GenericArgsResBrowserApiHandler<string, KeyboardLayout>(id => new KeyboardLayout()),
            ["getCurrentLayoutId"] = new GenericResBrowserApiHandler<string>(() => string.Empty),
            ["trySetCurrentLayoutId"] = new GenericArgsResBrowserApiHandler<string, bool>(id => false),
        };
    }
}
