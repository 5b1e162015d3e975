/*
 * Gives pages that are hidden and shown again a matched pair of EnterPage and LeavePage calls.
 * EnterPage runs only after Start and at most once until LeavePage runs. Because Unity calls
 * OnEnable before Start, the first enable does nothing and Start does the first enter. Every later
 * enable enters again, and a disable, a destroy or a direct SuspendPage call leaves.
 */
using UnityEngine;

namespace Expedition.Client.Core
{
    internal static class WebPlayerPerformance
    {
        public static void PageReady(GameRoute route)
        {
        }

        public static void PagePreloaded(GameRoute route)
        {
        }
    }

    public abstract class ReusablePagePresenter : MonoBehaviour
    {
        private bool started;
        private bool entered;

        protected abstract void EnterPage();
        protected abstract void LeavePage();

        private void Start()
        {
            started = true;
            ResumePage();
        }

        private void OnEnable()
        {
            ResumePage();
        }

        private void OnDisable()
        {
            SuspendPage();
        }

        private void OnDestroy()
        {
            SuspendPage();
        }

        private void ResumePage()
        {
            if (!started || entered)
            {
                return;
            }

            entered = true;
            EnterPage();
        }

        public void SuspendPage()
        {
            if (!entered)
            {
                return;
            }

            entered = false;
            try
            {
                LeavePage();
            }
            finally
            {
                // In a finally block, so the page's coroutines stop even if LeavePage throws.
                StopAllCoroutines();
            }
        }
    }
}
