/*
 * Calls the Funcoes jobs that finish inside the call and checks their effects directly: process
 * settings, times, log and marker files, started processes and open forms. Where the effect shows
 * up later, the test polls with Apoio.Esperar. GravaLog changes the working directory and restores
 * it in a finally block, because the other tests depend on it.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Windows.Forms;
using Xunit;

namespace LaybackThreads.Tests
{
    // The jobs that answer at once, called on Funcoes as the host calls them, in the program's
    // working directory (its output folder, with logo.ico and Logs).
    public class FuncoesTests
    {
        /// <summary>
        /// xUnit builds a new instance of the class for each test, so every test gets its own
        /// Funcoes.
        /// </summary>
        private readonly Funcoes of_funcoes = new Funcoes();

        [Fact]
        public void SetaSSL_deixa_o_processo_so_com_Tls12()
        {
            // Starting from Tls and Tls11 shows that SetaSSL replaces the whole protocol set
            // instead of adding Tls12 to it.
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls | SecurityProtocolType.Tls11;
            of_funcoes.SetaSSL();
            Assert.Equal(SecurityProtocolType.Tls12, ServicePointManager.SecurityProtocol);
        }

        [Fact]
        public void of_data_TimeZone_converte_Utc_e_mantem_Local()
        {
            DateTime utc = new DateTime(2024, 3, 5, 14, 7, 9, DateTimeKind.Utc);
            // A UTC time is expected back as the same instant in local time, and a Local time is
            // expected back unchanged, so only UTC input is converted.
            DateTime local = of_funcoes.of_data_TimeZone(utc);
            Assert.Equal(DateTimeKind.Local, local.Kind);
            Assert.Equal(TimeZoneInfo.ConvertTimeFromUtc(utc, TimeZoneInfo.Local), local);
            Assert.Equal(local, of_funcoes.of_data_TimeZone(local));
        }

        [Fact]
        public void GravaLog_acrescenta_linhas_recomeca_passado_1MB_e_lanca_sem_Logs()
        {
            string ls_pasta = Directory.GetCurrentDirectory();
            string ls_log = Path.Combine(ls_pasta, "Logs", "BetfairData.log");
            // 1,000,001 characters is one past the 1 MB limit, so the first call is expected to
            // start the file over. The empty first line shows that each entry is expected to begin
            // with a line break, and the second call simply appends.
            File.WriteAllText(ls_log, new string('x', 1000001));
            Funcoes.GravaLog("Teste", "primeira");
            Funcoes.GravaLog("Teste", "segunda");
            string[] linhas = File.ReadAllLines(ls_log);
            Assert.Equal(3, linhas.Length);
            Assert.Equal("", linhas[0]);
            Assert.Matches(@"^\d\d/\d\d/\d{4} \d\d:\d\d:\d\d\.\d{3} \| \d+ \| Função: Teste \| Ação: primeira$", linhas[1]);
            Assert.EndsWith(" | Função: Teste | Ação: segunda", linhas[2]);

            // A new temporary folder has no Logs subfolder, and GravaLog is expected to throw
            // DirectoryNotFoundException rather than create one.
            Directory.SetCurrentDirectory(Apoio.NovaPasta());
            try
            {
                Assert.Throws<DirectoryNotFoundException>(() => Funcoes.GravaLog("Teste", "sem pasta"));
            }
            finally
            {
                Directory.SetCurrentDirectory(ls_pasta);
            }
        }

        [Fact]
        public void OpenUrl_executa_o_que_recebe_e_lanca_quando_nao_existe()
        {
            string ls_pasta = Apoio.NovaPasta();
            string ls_marca = Path.Combine(ls_pasta, "rodou");
            string ls_script = Path.Combine(ls_pasta, "abrir.sh");
            File.WriteAllText(ls_script, "#!/bin/sh\ntouch '" + ls_marca + "'\n");
            // The script must be executable before OpenUrl can start it, and the marker file is
            // polled for because the started process runs on its own.
            Process.Start("chmod", "+x '" + ls_script + "'").WaitForExit();
            of_funcoes.OpenUrl(ls_script);
            Assert.True(Apoio.Esperar(() => File.Exists(ls_marca)));
            Assert.Throws<Win32Exception>(() => of_funcoes.OpenUrl(Path.Combine(ls_pasta, "nao-existe")));
        }

        [Fact]
        public void NotificacaoBOT_mostra_o_balao_e_some_ao_clicar()
        {
            // Under Mono the balloon is a form whose Text is the body and whose Title is the title,
            // and only one balloon is shown at a time.
            MethodInfo clicar = typeof(Control).GetMethod("OnMouseDown", BindingFlags.Instance | BindingFlags.NonPublic);
            foreach (string[] caso in new[] { new[] { "Título", "Corpo" }, new[] { null, "Só o corpo" } })
            {
                of_funcoes.NotificacaoBOT(caso[0], caso[1]);
                Form balao = null;
                Assert.True(Apoio.Esperar(() => (balao = Application.OpenForms.Cast<Form>().FirstOrDefault()) != null));
                Assert.Equal(caso[1], balao.Text);
                // A null title is expected to show as an empty Title.
                Assert.Equal(caso[0] ?? "", balao.GetType().GetProperty("Title", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic).GetValue(balao));

                // A click on the balloon disposes its icon, which takes the balloon away.
                clicar.Invoke(balao, new object[] { new MouseEventArgs(MouseButtons.Left, 1, 1, 1, 0) });
                // Waiting for no open forms before the next case matters, since FirstOrDefault
                // would otherwise find the previous balloon.
                Assert.True(Apoio.Esperar(() => Application.OpenForms.Count == 0));
            }
        }
    }
}
