/*
 * Wraps the please-wait indicator in a disposable scope: creating it pushes an empty message, and
 * disposing it pops that message.
 */
using Catel;
using Catel.Services;
using System;

namespace UiPath.Project
{
    public static class IPleaseWaitServiceExtensions
    {
        public static IDisposable WaitingScope(this IPleaseWaitService pleaseWaitService)
        {
            // Use it in a using block so the pop still runs when the wrapped work throws.
            return new DisposableToken<IPleaseWaitService>(
                pleaseWaitService,
                token => token.Instance.Push(""),
                token => token.Instance.Pop()
            );
        }
    }
}
