// Replacement for the maker's coroutine helpers: there is no frame loop, so a started routine runs
// to its end at once, stepping into nested routines; waits are already over.
using System.Collections;
using System.Collections.Generic;

namespace Rentetor.Helpers.Coroutines
{
    public class WaitForRentetorCoroutine
    {
    }

    public class RentetorWaitForSeconds
    {
        public readonly float seconds;
        public RentetorWaitForSeconds(float seconds) => this.seconds = seconds;
    }

    public static class CoroutineHelper
    {
        public static IEnumerator NoWait => Empty();

        public static void StartCoroutine(IEnumerator routine)
        {
            Stack<IEnumerator> stack = new Stack<IEnumerator>();
            if (routine != null) stack.Push(routine);
            while (stack.Count > 0)
            {
                IEnumerator top = stack.Peek();
                if (!top.MoveNext())
                {
                    stack.Pop();
                }
                else if (top.Current is IEnumerator nested)
                {
                    stack.Push(nested);
                }
            }
        }

        public static void StartAndAddRoutine(IEnumerator routine, List<WaitForRentetorCoroutine> routines)
        {
            StartCoroutine(routine);
            routines.Add(new WaitForRentetorCoroutine());
        }

        /// <summary>
        /// Every listed routine ran to its end when it was started, so there is nothing to wait for.
        /// </summary>
        public static IEnumerator WaitForRoutines(this List<WaitForRentetorCoroutine> routines)
        {
            yield break;
        }

        private static IEnumerator Empty()
        {
            yield break;
        }
    }
}
