using System;
using System.Windows.Forms;

namespace WebEcs
{
    // The agent's window: it runs the web session with main.webDriver, then closes.
    public class WebViewer : Form
    {
        public CapitalMain main;

        public WebViewer(CapitalMain main)
        {
            this.main = main;
            Text = "Capital Blue Cross PA Web ECS";
            Shown += delegate
            {
                try
                {
                    main.ieDriver = main.webDriver;
                    main.AutomateWebsite();
                }
                catch (Exception x)
                {
                    main.WriteExceptionError("Cannot automate website", x);
                }
                Close();
            };
        }
    }

    // The agent's window for the Navinet session.
    public class Navinet : WebViewer
    {
        public Navinet(CapitalMain main) : base(main)
        {
            Text += " - Navinet";
        }
    }

    // Drives the browser inside the agent's window.
    public class WebDriver : IeDriver
    {
    }
}
