/*
 * Runs a minimal HTTP/1.1 server on the loopback address so that a web page can print text and
 * read the agent's status. Bucle accepts connections on its own thread and passes each one to the
 * thread pool. There Atender parses one request with Leer, checks the Origin header, routes the
 * request and writes a single response through Responder before the socket closes. Impresos and
 * UltimoError are updated from pool threads. Detener stops the listener, which makes the blocked
 * accept fail and the loop end quietly.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;

namespace WelneRex
{
  // Servidor HTTP diminuto, solo en 127.0.0.1: la página manda el texto y aquí se imprime.
  class Servidor
  {
    TcpListener escucha;
    Thread hilo;
    volatile bool activo;
    public int Impresos = 0;
    public string UltimoError = "";

    public void Iniciar()
    {
      escucha = new TcpListener(IPAddress.Loopback, Config.Puerto);
      // Start throws if the port is already in use, and it does so before the thread starts.
      escucha.Start();
      activo = true;
      hilo = new Thread(Bucle) { IsBackground = true, Name = "servidor" };
      hilo.Start();
      Registro.Escribir("Agente " + Programa.Version + " escuchando en 127.0.0.1:" + Config.Puerto);
    }

    public void Detener()
    {
      activo = false;
      // Stopping the listener unblocks AcceptTcpClient with an exception, which Bucle does not log
      // once activo is false.
      try { escucha.Stop(); } catch { }
    }

    void Bucle()
    {
      while (activo)
      {
        try
        {
          TcpClient cliente = escucha.AcceptTcpClient();
          // Each connection is served on a pool thread, so a slow client does not hold up
          // accepting the next one.
          ThreadPool.QueueUserWorkItem(delegate(object param) { Atender(cliente); });
        }
        catch (Exception ex)
        {
          if (activo) Registro.Escribir("Error aceptando conexión: " + ex.Message);
        }
      }
    }

    class Peticion
    {
      public string Metodo = "", Ruta = "";
      /// <summary>
      /// Header names match without regard to case; a repeated header keeps its last value.
      /// </summary>
      public Dictionary<string, string> Cabeceras = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
      public string Cuerpo = "";
      public string Cabecera(string k) { string v; return Cabeceras.TryGetValue(k, out v) ? v : null; }
    }

    static Peticion Leer(NetworkStream s)
    {
      MemoryStream cabeceraBuf = new MemoryStream();
      byte[] buf = new byte[4096];
      int finCabeceras = -1;
      // Reads until the blank line that ends the headers; a closed connection or more than 16384
      // bytes of headers returns null, and the caller drops the connection.
      while (finCabeceras < 0)
      {
        int n = s.Read(buf, 0, buf.Length);
        if (n <= 0) return null;
        cabeceraBuf.Write(buf, 0, n);
        if (cabeceraBuf.Length > 16384) return null;
        // GetBuffer avoids a copy but can be longer than the data written, which is why the length
        // is passed separately.
        finCabeceras = Buscar(cabeceraBuf.GetBuffer(), (int)cabeceraBuf.Length);
      }
      byte[] todo = cabeceraBuf.ToArray();
      string encabezado = Encoding.ASCII.GetString(todo, 0, finCabeceras);
      string[] lineas = encabezado.Split(new string[] { "\r\n" }, StringSplitOptions.None);
      Peticion p = new Peticion();
      string[] primera = lineas[0].Split(' ');
      if (primera.Length < 2) return null;
      p.Metodo = primera[0].ToUpperInvariant();
      // The query string is dropped, so /estado?x=1 is routed as /estado.
      p.Ruta = primera[1].Split('?')[0];
      for (int i = 1; i < lineas.Length; i++)
      {
        int sep = lineas[i].IndexOf(':');
        if (sep > 0) p.Cabeceras[lineas[i].Substring(0, sep).Trim()] = lineas[i].Substring(sep + 1).Trim();
      }
      int largo = 0;
      // A missing or unparsable Content-Length means no body; a value above 262144 bytes rejects
      // the request.
      int.TryParse(p.Cabecera("Content-Length") ?? "0", out largo);
      if (largo < 0 || largo > 262144) return null;
      // el trozo del cuerpo que ya venía con la cabecera
      MemoryStream cuerpo = new MemoryStream();
      // The body starts four bytes past finCabeceras, after CR LF CR LF; for a header section of
      // just "GET / HTTP/1.1", Buscar returns 14 and the body starts at offset 18.
      cuerpo.Write(todo, finCabeceras + 4, todo.Length - finCabeceras - 4);
      while (cuerpo.Length < largo)
      {
        int n = s.Read(buf, 0, buf.Length);
        if (n <= 0) break;
        cuerpo.Write(buf, 0, n);
      }
      // If the client closes early, the body is shorter than Content-Length, and bytes beyond that
      // length are cut off; the body is decoded as UTF-8 whatever its Content-Type says.
      p.Cuerpo = Encoding.UTF8.GetString(cuerpo.ToArray(), 0, (int)Math.Min(cuerpo.Length, largo));
      return p;
    }

    static int Buscar(byte[] b, int n)
    {
      // Returns the index of the first CR LF CR LF, or -1; the condition i + 3 < n keeps the
      // four-byte check inside the bytes read so far.
      for (int i = 0; i + 3 < n; i++)
        if (b[i] == 13 && b[i + 1] == 10 && b[i + 2] == 13 && b[i + 3] == 10) return i;
      return -1;
    }

    void Atender(TcpClient cliente)
    {
      using (cliente)
      {
        try
        {
          // Ten-second limits stop a stalled client from holding a pool thread for an unbounded
          // time.
          cliente.ReceiveTimeout = 10000;
          cliente.SendTimeout = 10000;
          NetworkStream s = cliente.GetStream();
          Peticion p = Leer(s);
          if (p == null) return;

          string origen = p.Cabecera("Origin");
          // A request with no Origin header is accepted; for the rest, Config.OrigenPermitido
          // decides.
          bool origenOk = origen == null || Config.OrigenPermitido(origen);

          List<string> cors = new List<string>();
          if (origen != null && origenOk)
          {
            // The allowed origin is echoed back instead of a wildcard, and Vary keeps cached
            // responses separate per origin; the Private-Network header answers browser preflights
            // made to a local address.
            cors.Add("Access-Control-Allow-Origin: " + origen);
            cors.Add("Vary: Origin");
            cors.Add("Access-Control-Allow-Methods: GET, POST, OPTIONS");
            cors.Add("Access-Control-Allow-Headers: Content-Type");
            cors.Add("Access-Control-Allow-Private-Network: true");
            cors.Add("Access-Control-Max-Age: 600");
          }

          if (!origenOk)
          {
            Registro.Escribir("Rechazado origen no permitido: " + origen);
            Responder(s, 403, "application/json", "{\"ok\":false,\"error\":\"Origen no permitido\"}", cors);
            return;
          }

          // A preflight gets an empty 204 that carries only the CORS headers.
          if (p.Metodo == "OPTIONS")
          {
            Responder(s, 204, null, null, cors);
            return;
          }

          if (p.Metodo == "GET" && p.Ruta == "/estado")
          {
            Responder(s, 200, "application/json", Estado(), cors);
            return;
          }
          if (p.Metodo == "POST" && p.Ruta == "/imprimir")
          {
            Imprimir(s, p, cors);
            return;
          }
          if (p.Metodo == "GET" && (p.Ruta == "/" || p.Ruta == "/index.html"))
          {
            Responder(s, 200, "text/html; charset=utf-8", Pagina(), cors);
            return;
          }
          Responder(s, 404, "application/json", "{\"ok\":false,\"error\":\"No encontrado\"}", cors);
        }
        catch (Exception ex)
        {
          // The error is only logged, no response is sent, and the using block closes the socket.
          Registro.Escribir("Error atendiendo petición: " + ex.Message);
        }
      }
    }

    void Imprimir(NetworkStream s, Peticion p, List<string> cors)
    {
      JavaScriptSerializer js = new JavaScriptSerializer();
      string texto = null, impresora = null;
      Formato formato = Formato.Normal;
      try
      {
        Dictionary<string, object> d = js.Deserialize<Dictionary<string, object>>(p.Cuerpo);
        // Parsing and reading the format both sit inside the try, so a failure in either is
        // answered with 400.
        formato = Formato.Leer(d);
        object v;
        if (d != null && d.TryGetValue("texto", out v) && v != null) texto = v.ToString();
        if (d != null && d.TryGetValue("impresora", out v) && v != null) impresora = v.ToString();
      }
      catch
      {
        Responder(s, 400, "application/json", "{\"ok\":false,\"error\":\"JSON inválido\"}", cors);
        return;
      }
      if (string.IsNullOrEmpty(texto))
      {
        Responder(s, 400, "application/json", "{\"ok\":false,\"error\":\"Falta el texto del ticket\"}", cors);
        return;
      }
      try
      {
        string usada = Impresion.ImprimirTexto(texto, impresora, "Ticket WelneRex", formato);
        Interlocked.Increment(ref Impresos);
        UltimoError = "";
        // The origin is logged as "local" when the request carried none.
        Registro.Escribir("Impreso en \"" + usada + "\" (" + texto.Length + " caracteres) desde " + (p.Cabecera("Origin") ?? "local"));
        Responder(s, 200, "application/json", js.Serialize(new Dictionary<string, object> { { "ok", true }, { "impresora", usada } }), cors);
      }
      catch (Exception ex)
      {
        UltimoError = ex.Message;
        Registro.Escribir("Error al imprimir: " + ex.Message);
        Responder(s, 500, "application/json", js.Serialize(new Dictionary<string, object> { { "ok", false }, { "error", ex.Message } }), cors);
      }
    }

    string Estado()
    {
      JavaScriptSerializer js = new JavaScriptSerializer();
      // The mode is windows or directo, depending on Impresion.UsaModoWindows for the selected
      // printer.
      return js.Serialize(new Dictionary<string, object> {
        { "ok", true },
        { "agente", Programa.Nombre },
        { "version", Programa.Version },
        { "equipo", Environment.MachineName },
        { "impresora", Impresion.Elegir(null) },
        { "impresoras", Impresion.Instaladas() },
        { "modo", Impresion.UsaModoWindows(Impresion.Elegir(null)) ? "windows" : "directo" },
        { "impresos", Impresos }
      });
    }

    string Pagina()
    {
      StringBuilder h = new StringBuilder();
      h.Append("<!doctype html><html><head><meta charset=\"utf-8\"><title>Agente de impresión</title>");
      h.Append("<style>body{font-family:Segoe UI,Arial;margin:24px;color:#222}code{background:#eee;padding:2px 4px}</style></head><body>");
      // Names are HTML-encoded so that machine and printer names containing markup characters
      // display as text.
      h.Append("<h2>" + WebUtility.HtmlEncode(Programa.Nombre) + " " + Programa.Version + "</h2>");
      h.Append("<p>Funcionando en este equipo (<b>" + WebUtility.HtmlEncode(Environment.MachineName) + "</b>).</p>");
      h.Append("<p>Impresora: <b>" + WebUtility.HtmlEncode(Impresion.Elegir(null)) + "</b></p>");
      h.Append("<p>Tickets impresos desde que se abrió: " + Impresos + "</p>");
      h.Append("<p>Para cambiar la impresora o imprimir una prueba: clic derecho en el icono junto al reloj.</p>");
      h.Append("</body></html>");
      return h.ToString();
    }

    static void Responder(NetworkStream s, int codigo, string tipo, string cuerpo, List<string> extra)
    {
      // Any code outside the mapped ones gets the reason text Internal Server Error, which matches
      // the 500 used here.
      string estado = codigo == 200 ? "OK" : codigo == 204 ? "No Content" : codigo == 400 ? "Bad Request"
                    : codigo == 403 ? "Forbidden" : codigo == 404 ? "Not Found" : "Internal Server Error";
      byte[] cuerpoBytes = cuerpo == null ? new byte[0] : Encoding.UTF8.GetBytes(cuerpo);
      StringBuilder h = new StringBuilder();
      h.Append("HTTP/1.1 " + codigo + " " + estado + "\r\n");
      if (tipo != null) h.Append("Content-Type: " + tipo + "\r\n");
      // The length counts UTF-8 bytes, not characters, so accented text is measured correctly.
      h.Append("Content-Length: " + cuerpoBytes.Length + "\r\n");
      h.Append("Cache-Control: no-store\r\n");
      // Connection: close matches Atender handling exactly one request per connection.
      h.Append("Connection: close\r\n");
      foreach (string c in extra) h.Append(c + "\r\n");
      h.Append("\r\n");
      byte[] cabecera = Encoding.ASCII.GetBytes(h.ToString());
      s.Write(cabecera, 0, cabecera.Length);
      if (cuerpoBytes.Length > 0) s.Write(cuerpoBytes, 0, cuerpoBytes.Length);
      s.Flush();
    }
  }
}
