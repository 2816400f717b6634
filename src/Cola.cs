/*
 * Polls the server for print jobs on a background thread, prints each job and reports the outcome
 * back, and also links or unlinks this machine to a print point. Iniciar starts Bucle, which calls
 * Consultar over and over. Consultar and the static Vincular both make their HTTP calls through
 * Pedir. The polling thread writes Estado, Impresos and UltimoError, and other code reads them;
 * Aviso is raised on that same thread. Despertar cuts the current wait short, and Detener ends the
 * loop after its current pass.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Threading;
using System.Web.Script.Serialization;

namespace WelneRex
{
  // Consulta la cola del punto vinculado y manda a imprimir lo que haya.
  class Cola
  {
    /// <summary>
    /// SinVincular means there is no token, Rechazado means the server answered 401 to the token,
    /// and SinConexion covers any other failure.
    /// </summary>
    public enum Estados { SinVincular, Conectado, SinConexion, Rechazado };

    public volatile Estados Estado = Estados.SinVincular;
    public int Impresos = 0;
    public string UltimoError = "";
    /// <summary>
    /// Raised on the polling thread, not the UI thread, so handlers that touch controls must
    /// marshal the call themselves.
    /// </summary>
    public event Action<string, string> Aviso; // título, texto

    Thread hilo;
    /// <summary>
    /// Auto-reset, so each Set releases one wait; a Set that arrives while no wait is pending makes
    /// the next wait return at once.
    /// </summary>
    readonly AutoResetEvent despertar = new AutoResetEvent(false);
    volatile bool activo;

    static Cola()
    {
      // This is a process-wide setting, applied before this class makes its first request.
      ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
    }

    public void Iniciar()
    {
      activo = true;
      hilo = new Thread(Bucle) { IsBackground = true, Name = "cola" };
      hilo.Start();
    }

    public void Detener() { activo = false; despertar.Set(); }
    public void Despertar() { despertar.Set(); }

    void Bucle()
    {
      // Seconds to wait before the next poll; the value also carries the previous delay into the
      // backoff below.
      int espera = Config.Intervalo;
      // State after the last pass, so logging and notifications happen only when the state
      // changes, not on every failed poll.
      Estados previo = Estados.SinVincular;
      while (activo)
      {
        if (Config.Token.Length == 0)
        {
          Estado = Estados.SinVincular;
          despertar.WaitOne(5000);
          // /vincular run as another process leaves the token only in agente.ini.
          Config.Cargar();
          continue;
        }
        try
        {
          int impresos = Consultar();
          Estado = Estados.Conectado;
          espera = impresos > 0 ? 0 : Config.Intervalo; // si había trabajos, consulta de nuevo enseguida
          if (previo == Estados.SinConexion) Notificar("Punto de impresión", "Conexión recuperada: " + Config.Punto);
        }
        catch (WebException we)
        {
          HttpWebResponse r = we.Response as HttpWebResponse;
          if (r != null && r.StatusCode == HttpStatusCode.Unauthorized)
          {
            Estado = Estados.Rechazado;
            if (previo != Estados.Rechazado)
            {
              Registro.Escribir("El servidor rechazó el token del punto \"" + Config.Punto + "\" (desvinculado o desactivado)");
              Notificar("Punto de impresión desvinculado", "\"" + Config.Punto + "\" fue desactivado o se generó otro código. Vuelva a vincular desde el icono.");
            }
            // A rejected token is retried every 60 seconds; Pedir reads Config.Token again on each
            // request, so a new link takes effect on the next pass.
            espera = 60;
          }
          else
          {
            Estado = Estados.SinConexion;
            UltimoError = we.Message;
            if (previo != Estados.SinConexion) Registro.Escribir("Sin conexión con el servidor: " + we.Message);
            // Doubling backoff clamped to 5..30 seconds: starting from 0 it goes 5, 10, 20, 30,
            // 30, and a starting value of 20 jumps straight to 30.
            espera = Math.Min(Math.Max(espera * 2, 5), 30);
          }
        }
        catch (Exception ex)
        {
          Estado = Estados.SinConexion;
          UltimoError = ex.Message;
          Registro.Escribir("Error consultando la cola: " + ex.Message);
          espera = 15;
        }
        previo = Estado;
        // A delay of zero skips the wait entirely; Despertar or Detener can end a wait early.
        if (espera > 0) despertar.WaitOne(espera * 1000);
      }
    }

    int Consultar()
    {
      JavaScriptSerializer js = new JavaScriptSerializer();
      string respuesta = Pedir("GET", "agenteImpresion/trabajos", null);
      Dictionary<string, object> d = js.Deserialize<Dictionary<string, object>>(respuesta);
      // The serializer returns JSON arrays as ArrayList and objects as Dictionary<string, object>;
      // a missing or non-array field counts as no work.
      ArrayList trabajos = d != null && d.ContainsKey("trabajos") ? d["trabajos"] as ArrayList : null;
      if (trabajos == null) return 0;

      foreach (Dictionary<string, object> t in trabajos)
      {
        object id = t["id"];
        string texto = t["texto"] == null ? "" : t["texto"].ToString();
        string impresora = t.ContainsKey("impresora") && t["impresora"] != null ? t["impresora"].ToString() : null;
        bool ok = true;
        string error = "";
        try
        {
          string usada = Impresion.ImprimirTexto(texto, impresora, "Ticket WelneRex", Formato.Leer(t));
          Interlocked.Increment(ref Impresos);
          Registro.Escribir("Punto \"" + Config.Punto + "\": ticket #" + id + " impreso en \"" + usada + "\"");
        }
        catch (Exception ex)
        {
          ok = false;
          error = ex.Message;
          UltimoError = ex.Message;
          Registro.Escribir("Punto \"" + Config.Punto + "\": error imprimiendo ticket #" + id + ": " + ex.Message);
          Notificar("No se pudo imprimir", ex.Message);
        }
        // A confirmation is sent for every job, whether it printed or not; if this request throws,
        // the rest of this list is skipped in this pass and the exception reaches Bucle.
        Pedir("POST", "agenteImpresion/confirmar", js.Serialize(new Dictionary<string, object> {
          { "id", id }, { "ok", ok }, { "error", error }
        }));
      }
      // A nonzero count makes Bucle poll again without waiting.
      return trabajos.Count;
    }

    public static string Vincular(string codigo)
    {
      JavaScriptSerializer js = new JavaScriptSerializer();
      string respuesta;
      try
      {
        // Sent without the token headers; the reply supplies the token.
        respuesta = Pedir("POST", "agenteImpresion/vincular", js.Serialize(new Dictionary<string, object> {
          { "codigo", codigo }, { "equipo", Environment.MachineName }, { "version", Programa.Version },
          { "impresora", Impresion.Elegir(null) }
        }), false);
      }
      catch (WebException ex)
      {
        HttpWebResponse r = ex.Response as HttpWebResponse;
        // A 404 is reported as a wrong or expired code and any other web failure as no connection;
        // other exceptions pass through unchanged.
        if (r != null && r.StatusCode == HttpStatusCode.NotFound)
          throw new Exception("Código inválido o vencido. Genere uno nuevo en el sistema (Puntos de impresión).");
        throw new Exception("No hay conexión con el servidor: " + ex.Message);
      }
      Dictionary<string, object> d = js.Deserialize<Dictionary<string, object>>(respuesta);
      Dictionary<string, object> punto = (Dictionary<string, object>)d["punto"];
      // Token and point name are stored in Config and saved, and the polling thread picks them up
      // on its next pass.
      Config.Token = d["token"].ToString();
      Config.Punto = punto["nombre"].ToString();
      Config.Guardar();
      Registro.Escribir("Vinculado al punto de impresión \"" + Config.Punto + "\"");
      return Config.Punto;
    }

    public static void Desvincular()
    {
      Registro.Escribir("Desvinculado del punto de impresión \"" + Config.Punto + "\"");
      Config.Token = "";
      Config.Punto = "";
      Config.Guardar();
    }

    static string Pedir(string metodo, string ruta, string cuerpo, bool conToken = true)
    {
      // The route goes in the r query parameter of the single server URL; a non-success status
      // makes GetResponse throw a WebException, which callers check for 401 and 404.
      HttpWebRequest req = (HttpWebRequest)WebRequest.Create(Config.Servidor + "?r=" + ruta);
      req.Method = metodo;
      req.Timeout = 15000;
      req.ReadWriteTimeout = 15000;
      req.UserAgent = "AgenteImpresionWelneRex/" + Programa.Version;
      req.Accept = "application/json";
      if (conToken)
      {
        req.Headers["X-Agente-Token"] = Config.Token;
        req.Headers["X-Agente-Equipo"] = Environment.MachineName;
        req.Headers["X-Agente-Version"] = Programa.Version;
        req.Headers["X-Agente-Impresora"] = Impresion.Elegir(null);
      }
      if (cuerpo != null)
      {
        byte[] bytes = System.Text.Encoding.UTF8.GetBytes(cuerpo);
        req.ContentType = "application/json";
        req.ContentLength = bytes.Length;
        using (Stream s = req.GetRequestStream()) s.Write(bytes, 0, bytes.Length);
      }
      using (HttpWebResponse resp = (HttpWebResponse)req.GetResponse())
      using (StreamReader sr = new StreamReader(resp.GetResponseStream(), System.Text.Encoding.UTF8))
        return sr.ReadToEnd();
    }

    void Notificar(string titulo, string mensaje)
    {
      // Copied to a local so that an unsubscription between the null check and the call cannot
      // cause a null invocation.
      Action<string, string> a = Aviso;
      if (a != null) a(titulo, mensaje);
    }
  }
}
