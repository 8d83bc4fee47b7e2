/*
 * Drives the Funcoes jobs that answer later by sending WM_USER messages to a Janela window, with a
 * tag in wParam and text in lParam. Most tests start a one-request Servidor on a free loopback
 * port and call the job with its URL. They then check the recorded request and the messages
 * collected by Janela.Esperar. Failure paths use a URL whose connection is refused. A new Janela
 * per test, released in Dispose, keeps one test's messages apart from another's.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using Xunit;

namespace LaybackThreads.Tests
{
    // The jobs that answer later on the host's window, through SendString and the user32
    // stand-in, against an HTTP server on 127.0.0.1.
    public class RespostasTests : IDisposable
    {
        /// <summary>
        /// The body every Servidor answers, compared with the text of the job's message.
        /// </summary>
        private const string JSON = "{\"dados\":[1,2],\"nome\":\"Fluminense x Vasco\"}";
        private readonly Funcoes of_funcoes = new Funcoes();
        private readonly Janela janela = new Janela();

        public void Dispose()
        {
            janela.Dispose();
        }

        [Fact]
        public void SendString_enquadra_so_textos_acima_de_32000()
        {
            // The text here is 70,000 characters, more than 32000, so it is framed under one tag:
            // a "1", chunks of 32000, 32000 and the last 6000, then a "2". This is the form Host's
            // WndProc reassembles. A text of exactly 32000 goes as one plain message, which makes
            // six messages in all.
            string texto = new string('a', 32000) + new string('b', 32000) + new string('c', 6000);
            string inteiro = new string('d', 32000);
            Funcoes.SendString(janela.al_handle, Janela.WM_USER, "longo", texto);
            Funcoes.SendString(janela.al_handle, Janela.WM_USER, "inteiro", inteiro);
            List<string[]> m = janela.Esperar(6);
            Assert.Equal(new[] { "longo", "longo", "longo", "longo", "longo", "inteiro" }, m.Select(x => x[0]));
            Assert.Equal(new[] { "1", texto.Substring(0, 32000), texto.Substring(32000, 32000), texto.Substring(64000), "2", inteiro }, m.Select(x => x[1]));
        }

        [Fact]
        public void Ping_responde_o_tempo_em_ms()
        {
            of_funcoes.Ping(janela.al_handle, Janela.WM_USER, "localhost");
            string[] m = Assert.Single(janela.Esperar(1));
            Assert.Equal("", m[0]);
            // Ping answers with an empty tag and the time as digits only.
            Assert.Matches(@"^\d+$", m[1]);
        }

        [Fact]
        public void Download_salva_e_responde_o_caminho_ou_vazio_na_falha()
        {
            string ls_pasta = Apoio.NovaPasta();
            string ls_arquivo = Path.Combine(ls_pasta, "baixado.json");
            using (Servidor servidor = new Servidor(JSON))
            {
                of_funcoes.Download(janela.al_handle, Janela.WM_USER, servidor.Url + "arquivo.json", ls_pasta, "baixado.json");
                // Download answers with an empty tag and the full path of the saved file.
                Assert.Equal(new[] { "", ls_arquivo }, Assert.Single(janela.Esperar(1)));
            }
            Assert.Equal(JSON, File.ReadAllText(ls_arquivo));

            of_funcoes.Download(janela.al_handle, Janela.WM_USER, Apoio.UrlLivre(), ls_pasta, "recusado.json");
            // Janela keeps every message, so the refused download's answer is the second in the
            // list, and its text is empty. A URL with no scheme fails inside the call with
            // UriFormatException, before any message.
            Assert.Equal(new[] { "", "" }, janela.Esperar(2).Last());
            Assert.Throws<UriFormatException>(() => of_funcoes.Download(janela.al_handle, Janela.WM_USER, "sem esquema", ls_pasta, "x"));
        }

        [Fact]
        public void PostBetfair_envia_o_json_e_responde_com_a_tag()
        {
            using (Servidor servidor = new Servidor(JSON))
            {
                of_funcoes.PostBetfair(janela.al_handle, Janela.WM_USER, "aposta", servidor.Url + "betting", "{\"marketId\":\"1.2\"}", "chave-app", "sessao");
                Assert.Equal(new[] { "aposta", JSON }, Assert.Single(janela.Esperar(1)));
                Assert.Equal("POST", servidor.Metodo);
                Assert.Equal("{\"marketId\":\"1.2\"}", servidor.Corpo);
                Assert.Equal("application/json", servidor.Cabecalhos["Accept"]);
                Assert.Equal("chave-app", servidor.Cabecalhos["X-Application"]);
                Assert.Equal("sessao", servidor.Cabecalhos["X-Authentication"]);
            }
        }

        [Fact]
        public void PostBetfair_sem_janela_nao_responde_e_na_falha_responde_vazio()
        {
            using (Servidor servidor = new Servidor(JSON))
            {
                // With handle 0 no answer is expected, so the test waits for the server to record
                // the POST instead. Assert.Single on the next call then also shows that the
                // handle-0 call sent nothing.
                of_funcoes.PostBetfair(0, Janela.WM_USER, "sem janela", servidor.Url, "{}", "chave-app", "sessao");
                Assert.True(Apoio.Esperar(() => servidor.Metodo != null));
            }
            of_funcoes.PostBetfair(janela.al_handle, Janela.WM_USER, "recusado", Apoio.UrlLivre(), "{}", "chave-app", "sessao");
            Assert.Equal(new[] { "recusado", "" }, Assert.Single(janela.Esperar(1)));
        }

        [Fact]
        public void PossuiStream_consulta_com_a_origem_da_Betfair()
        {
            NameValueCollection cabecalhos = Consultar("", url => of_funcoes.PossuiStream(janela.al_handle, Janela.WM_USER, url));
            Assert.Equal("https://www.betfair.com", cabecalhos["Origin"]);
            Assert.Equal("https://www.betfair.com/", cabecalhos["Referer"]);
        }

        [Fact]
        public void Timeline_consulta_com_a_origem_da_Betfair()
        {
            NameValueCollection cabecalhos = Consultar("", url => of_funcoes.Timeline(janela.al_handle, Janela.WM_USER, url, "{}"));
            Assert.Equal("https://www.betfair.com", cabecalhos["Origin"]);
            Assert.Equal("https://www.betfair.com/", cabecalhos["Referer"]);
        }

        [Fact]
        public void GraficoSofa_consulta_com_a_origem_do_Sofascore()
        {
            NameValueCollection cabecalhos = Consultar("", url => of_funcoes.GraficoSofa(janela.al_handle, Janela.WM_USER, url, "{}"));
            Assert.Equal("https://www.sofascore.com", cabecalhos["Origin"]);
            Assert.Equal("max-age=0", cabecalhos["cache-control"]);
        }

        [Fact]
        public void ApiLayback_consulta_com_o_token_e_responde_com_a_tag()
        {
            // ApiLayback is expected to send its token as a "token" header and to answer with its
            // own tag.
            NameValueCollection cabecalhos = Consultar("jogos", url => of_funcoes.ApiLayback(janela.al_handle, Janela.WM_USER, "jogos", "token-123", url));
            Assert.Equal("token-123", cabecalhos["token"]);
        }

        // Runs one GET job against the server and checks that its body comes back with the tag.
        private NameValueCollection Consultar(string tag, Action<string> chamar)
        {
            // Cabecalhos is a copy made on the server's thread, so it can still be read after the
            // using block closes the listener. The GET goes to a path with a query string, and the
            // tag must come back unchanged with the JSON body.
            using (Servidor servidor = new Servidor(JSON))
            {
                chamar(servidor.Url + "dados?id=7");
                Assert.Equal(new[] { tag, JSON }, Assert.Single(janela.Esperar(1)));
                Assert.Equal("GET", servidor.Metodo);
                return servidor.Cabecalhos;
            }
        }
    }
}
