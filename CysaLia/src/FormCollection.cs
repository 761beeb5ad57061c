/*
 * Holds the application's main, position-selection and login forms as one set, created together by
 * InitializeForm; LoginForm hands out the login form and replaces it with a new one once the
 * previous instance has been disposed.
 */
using CysaLiaLib.Utility;

namespace CysaLia
{
    class FormCollection
    {
        FormLoginNew loginForm;
        private object locker = new object();
        public FormMain MainForm { get; private set; }
        public FormSelectPosition SelectPositionForm { get; private set; }
        public FormLoginNew LoginForm
        {
            get
            {
                // InitializeForm must run first, because this reads loginForm; the check is
                // repeated inside the lock so two callers that both see a disposed form create
                // only one replacement.
                if (loginForm.IsDisposed)
                {
                    lock (locker)
                    {
                        if (loginForm.IsDisposed)
                        {
                            loginForm = new FormLoginNew();
                        }
                    }
                }
                return loginForm;
            }

        }
        public void InitializeForm()
        {
            // MainForm serves as the created flag, so a second call keeps the existing forms.
            if (MainForm == null)
            {
                SelectPositionForm = new FormSelectPosition();
                loginForm = new FormLoginNew();
                MainForm = new FormMain();
            }
        }

    }


}
