using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;
using LaybackThreads;

namespace Host
{
    // Plays the host program's part: creates Funcoes, calls the method named by the first argument
    // with the others, and prints each answer that comes back to its window as a WM_USER message.
    public class Host : Form
    {
        private const uint WM_USER = 0x0400;
        private readonly string[] as_args;
        private readonly Timer espera = new Timer { Interval = 1000 };
        private StringBuilder enquadrado;
        private string as_tag;

        [STAThread]
        public static void Main(string[] args)
        {
            Application.Run(new Host(args));
        }

        private Host(string[] args)
        {
            as_args = args;
            // A job that sends no answer is left about 15 seconds (a balloon stays on screen meanwhile).
            Timer fechar = new Timer { Interval = 15000 };
            fechar.Tick += (sender, e) => Close();
            fechar.Start();
            // A lone "1" that no chunk follows was a whole answer, not the start of a framed one.
            espera.Tick += (sender, e) =>
            {
                espera.Stop();
                if (enquadrado != null && enquadrado.Length == 0)
                {
                    enquadrado = null;
                    Responder(as_tag, "1");
                }
            };
        }

        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            try
            {
                // As a COM client calls by name: this window and its WM_USER number for al_handle and
                // WM_USER, the remaining arguments in order for the other parameters.
                MethodInfo metodo = typeof(Funcoes).GetMethod(as_args[0]);
                Queue<string> resto = new Queue<string>(as_args.Skip(1));
                object[] valores = metodo.GetParameters().Select(p =>
                    p.Name == "al_handle" ? Handle.ToInt32() :
                    p.Name == "WM_USER" ? WM_USER :
                    resto.Count > 0 ? Convert.ChangeType(resto.Dequeue(), p.ParameterType, CultureInfo.InvariantCulture) : null).ToArray();
                object retorno = metodo.Invoke(metodo.IsStatic ? null : new Funcoes(), valores);
                if (metodo.ReturnType != typeof(void) && !(retorno is Task))
                    Console.WriteLine(retorno);
            }
            catch (Exception ex)
            {
                Console.WriteLine((ex.InnerException ?? ex).Message);
            }
        }

        // Called on the sender's thread, as SendMessageW hands the message over.
        protected override void WndProc(ref Message m)
        {
            if (m.Msg != WM_USER)
            {
                base.WndProc(ref m);
                return;
            }
            string tag = Marshal.PtrToStringUni(m.WParam);
            string texto = Marshal.PtrToStringUni(m.LParam);
            if (enquadrado == null && texto == "1")
            {
                enquadrado = new StringBuilder();
                as_tag = tag;
                BeginInvoke((Action)espera.Start);
            }
            else if (enquadrado != null && texto != "2")
                enquadrado.Append(texto);
            else
            {
                if (enquadrado != null)
                    texto = enquadrado.ToString();
                enquadrado = null;
                Responder(tag, texto);
            }
        }

        private void Responder(string tag, string texto)
        {
            Console.WriteLine("[" + tag + "] " + texto);
            BeginInvoke((Action)Close);
        }
    }
}
