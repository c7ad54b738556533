/*
 * Registers the attention.set RPC: its handler accepts a single reason out of four allowed values,
 * rejects any extra argument, and passes the reason to the owner window on the UI thread.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace FenviZa.Client {

    // attention.set: страница просит окно привлечь внимание; действие — в UI-потоке.
    internal sealed class AttentionModule : IBridgeModule {
        private ShellContext _ctx;

        public void Init(ShellContext ctx) {
            _ctx = ctx;
        }

        public void Register(IBridge bridge) {
            bridge.Register("attention.set", delegate(RpcArgs a, CancellationToken ct) {
                string reason = a.OneOf("reason", new string[] { "answer", "done", "failed", "none" });
                a.NoExtra();
                // An owner that is not an IAttentionWindow is skipped and the call still succeeds
                // with an empty object, without waiting for the UI action.
                IAttentionWindow w = _ctx.Owner as IAttentionWindow;
                if (w != null)
                    _ctx.OnUi(new Action(() => w.SetAttention(reason)));
                return Task.FromResult<object>(new Dictionary<string, object>());
            });
        }
    }
}
