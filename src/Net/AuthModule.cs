/*
 * Builds the session layer and exposes sign-in status, login and logout to the UI. Init creates
 * the NetCore, passing the host's ShellConfig when the context is a ShellHost, and provides it as
 * NetCore and IApi, with its policy as IOpenPolicy. Register restores any saved session and may
 * greet the server before registering the handlers. LoginAsync validates the server's answer
 * before NetCore starts the session, then revokes a replaced token in the background. LogoutAsync
 * always ends the local session, whatever the server answers.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace FenviZa.Client.Net {
    // auth.* — sign-in / sign-out / status. No signed-in gate: it is how the gate is opened. The
    // password is dropped from the request body once it has been serialised.
    internal sealed class AuthModule : IBridgeModule {
        private ShellContext _ctx;
        private NetCore _core;

        public void Init(ShellContext ctx) {
            _ctx = ctx;
            ShellConfig cfg = null;
            var host = ctx as ShellHost;
            if (host != null) cfg = host.TryGet<ShellConfig>();
            _core = new NetCore(ctx, cfg);
            ctx.Provide(_core);
            ctx.Provide<IApi>(_core);
            // Providing these in Init makes them available to any module that looks them up later,
            // as ApiModule.Register does.
            ctx.Provide<IOpenPolicy>(_core.Policy);
        }

        public void Register(IBridge bridge) {
            _core.LoadSaved();   // a saved session must not cost an extra login
            // Greet the server in the background, except for a dev build on the default host.
            if (_core.Config.Flavor == "release"
                || !String.Equals(_core.Config.ApiBase, ShellConfig.DefaultApiBase,
                    StringComparison.OrdinalIgnoreCase))
                _core.HelloInBackground();
            bridge.Register("auth.status", (a, ct) => {
                a.NoExtra();
                var signed = _core.SignedIn;
                return Task.FromResult<object>(new Dictionary<string, object> {
                    { "signedIn", signed },
                    { "username", signed ? Clip(_core.UserName, 64) : null }
                });
            });
            bridge.Register("auth.login", (a, ct) => {
                // The login must be 1–254 characters and the password 8–1024. Other lengths fail
                // the argument checks before any request is made.
                var login = a.Str("login", 1, 254, null, false);
                var password = a.Str("password", 8, 1024, null, false);
                a.NoExtra();
                return LoginAsync(login, password, ct);
            });
            bridge.Register("auth.logout", (a, ct) => {
                a.NoExtra();
                return LogoutAsync(ct);
            });
        }

        private async Task<object> LoginAsync(string login, string password, CancellationToken ct) {
            var device = new Dictionary<string, object> {
                { "id", _core.DeviceId() },
                { "name", NetCore.DeviceName() },
                { "platform", "win" },
                { "client_version", _ctx.Version }
            };
            var body = new Dictionary<string, object> { { "login", login }, { "password", password }, { "device", device } };
            var call = new NetCall {
                Method = "POST",
                Path = "/auth/login",
                Auth = false,
                Content = NetCore.JsonContent(NetJson.Serialize(body))
            };
            body["password"] = null;   // not needed past the serialisation; the text cannot be erased
            // The login reply is limited to MaxBody. Any status other than 200 becomes an error
            // through ServerErrors.From.
            var reply = await _core.FetchAsync(call, ApiModule.MaxBody, ct).ConfigureAwait(false);
            if (reply.Status != 200) throw ServerErrors.From(reply, "auth.login", null);
            var root = NetJson.ParseObject(reply.Text);
            var token = NetJson.Str(root, "token");
            var tokenId = NetJson.Str(root, "token_id");
            var me = NetJson.Obj(root, "me");
            var user = NetJson.Obj(me, "user");
            var userId = NetJson.Str(user, "id");
            var username = NetJson.Str(user, "username");
            // The answer needs a token of "wtmc1_" plus 43 base64url characters, a "me" object
            // whose user id is 32 lowercase hex characters, and a non-empty username. Otherwise
            // nothing is stored and the UI gets internal.
            if (token == null || !RpcArgs.FullMatch("^wtmc1_[A-Za-z0-9_-]{43}$", token)
                || me == null || userId == null || !RpcArgs.FullMatch("^[0-9a-f]{32}$", userId)
                || String.IsNullOrEmpty(username)) {
                Log.Error("auth: login answer does not have the contract's shape");
                throw new BridgeError("internal", null);
            }
            // A session token replaced by this login is revoked on the server in the background.
            var oldToken = _core.StartSession(token, tokenId, userId, Clip(username, 64));
            Log.Write("auth: signed in");
            _core.EmitSignedIn();
            // The old token is revoked only when it differs from the new one, since revoking an
            // identical token would end the session just started.
            if (oldToken != null && oldToken != token) RevokeInBackground(oldToken);
            // The "me" object is returned as parsed, without clipping.
            return new Dictionary<string, object> { { "me", me } };
        }

        private async Task<object> LogoutAsync(CancellationToken ct) {
            // The server is contacted only when a session exists. The call ignores the caller's
            // token and passes CancellationToken.None, so the 10-second timeout is its only bound.
            if (_core.SignedIn) {
                try {
                    var call = new NetCall {
                        Method = "POST",
                        Path = "/auth/logout",
                        Timeout = TimeSpan.FromSeconds(10)   // a dead connection must not hold the client in “signing out”
                    };
                    var reply = await _core.FetchAsync(call, 65536, CancellationToken.None)
                        .ConfigureAwait(false);
                    if (reply.Status != 200)
                        Log.Write("auth: server logout answered {0} (signing out locally anyway)",
                            reply.Status);
                } catch (Exception ex) {
                    // Failures are logged by error code or exception type only, then fall through
                    // to the local sign-out.
                    Log.Write("auth: server logout failed ({0}); signing out locally anyway",
                        ex is BridgeError ? ((BridgeError)ex).Code : ex.GetType().Name);
                }
            }
            // This runs on every path, so logout always completes locally even when the server is
            // unreachable.
            _core.EndSession("logout", null);
            return new Dictionary<string, object>();
        }

        // Best-effort: the new token is already current; failures are only logged.
        private void RevokeInBackground(string oldToken) {
            // Fire-and-forget: the task is not awaited and every exception is caught inside it, so
            // a failed revoke cannot fault the login.
            Task.Run(async () => {
                try {
                    // The old token goes in TokenOverride so that this logout targets the replaced
                    // session rather than the one just started.
                    var call = new NetCall {
                        Method = "POST",
                        Path = "/auth/logout",
                        TokenOverride = oldToken,
                        Timeout = TimeSpan.FromSeconds(10)   // a hung revoke must not pin the old token's handle
                    };
                    var reply = await _core.FetchAsync(call, 65536, CancellationToken.None)
                        .ConfigureAwait(false);
                    Log.Write("auth: previous session on this device ended on the server ({0})",
                        reply.Status);
                } catch (Exception ex) {
                    Log.Write("auth: previous session not revoked ({0})", ex.GetType().Name);
                }
            });
        }

        /// <summary>
        /// Null stays null here, unlike ApiModule's Clip, which returns an empty string.
        /// </summary>
        private static string Clip(string s, int max) {
            if (s == null) return null;
            return s.Length <= max ? s : s.Substring(0, max);
        }
    }
}
