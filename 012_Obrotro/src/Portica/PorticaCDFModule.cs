/*
 * Registers a tracing module with the diagnostics library, declaring the same name and identifier
 * on the assembly and on this TraceModule subclass; the class only owns a component container,
 * which it disposes.
 */
using Obrotro.Diagnostics;

[assembly: TracingModule("ICA Service", "9D2DB14C-AB5B-454e-ACB3-A2A8C1CB8A2A")]

namespace Obrotro.Portica
{
    [TracingModuleAttribute("ICA Service", "9D2DB14C-AB5B-454e-ACB3-A2A8C1CB8A2A")]
	public class PorticaCDFModule : TraceModule
    {
        private System.ComponentModel.IContainer components;

        public PorticaCDFModule()
        {
            InitializeComponent();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            components = new System.ComponentModel.Container();
        }
    }
}
