// Stand-in for the WelneRex system, the server where print points are managed (Config.Servidor).
// State lives in memory. It answers JSON on http://127.0.0.1:PORT/index.php?r=ROUTE:
//   agenteImpresion/vincular, agenteImpresion/trabajos, agenteImpresion/confirmar: the agent's side (Cola.cs)
//   puntos/codigo {punto}: a new link code for that point; the point's current token stops working
//   puntos/ticket {punto, texto, impresora?, letra?, interlineado?}: queues a ticket for that point
//   puntos/confirmaciones: what the agent confirmed, oldest first
// Usage: mono Sistema.exe PORT
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;

namespace WelneRex.Stubs
{
  public class Sistema
  {
    class Punto
    {
      public string Nombre, Token;
      public List<Dictionary<string, object>> Trabajos = new List<Dictionary<string, object>>();
    }

    readonly HttpListener escucha = new HttpListener();
    readonly JavaScriptSerializer js = new JavaScriptSerializer();
    readonly Dictionary<string, Punto> puntos = new Dictionary<string, Punto>();
    readonly Dictionary<string, Punto> codigos = new Dictionary<string, Punto>();
    readonly List<Dictionary<string, object>> confirmaciones = new List<Dictionary<string, object>>();
    readonly Random azar = new Random();
    int ultimoId;

    public static void Main(string[] args)
    {
      new Sistema().Iniciar(int.Parse(args[0]));
      Console.WriteLine("Sistema WelneRex (stand-in) en http://127.0.0.1:" + args[0] + "/index.php");
      Thread.Sleep(Timeout.Infinite);
    }

    public void Iniciar(int puerto)
    {
      escucha.Prefixes.Add("http://127.0.0.1:" + puerto + "/");
      escucha.Start();
      new Thread(delegate()
      {
        while (escucha.IsListening)
        {
          try { Atender(escucha.GetContext()); }
          catch (Exception) { }
        }
      }) { IsBackground = true }.Start();
    }

    public void Detener() { escucha.Close(); }

    void Atender(HttpListenerContext c)
    {
      string cuerpo = new StreamReader(c.Request.InputStream, Encoding.UTF8).ReadToEnd();
      Dictionary<string, object> d = cuerpo.Length > 0
        ? js.Deserialize<Dictionary<string, object>>(cuerpo) : new Dictionary<string, object>();
      int codigo = 200;
      object respuesta;
      lock (puntos) respuesta = Responder(c.Request.QueryString["r"], c.Request.Headers["X-Agente-Token"], d, ref codigo);
      byte[] b = Encoding.UTF8.GetBytes(js.Serialize(respuesta));
      c.Response.StatusCode = codigo;
      c.Response.ContentType = "application/json; charset=utf-8";
      c.Response.OutputStream.Write(b, 0, b.Length);
      c.Response.Close();
    }

    object Responder(string ruta, string token, Dictionary<string, object> d, ref int codigo)
    {
      Punto p = null;
      switch (ruta)
      {
        case "agenteImpresion/vincular":
          string clave = Texto(d, "codigo");
          if (!codigos.TryGetValue(clave, out p))
          {
            codigo = 404;
            return Respuesta("error", "Código inválido o ya usado");
          }
          codigos.Remove(clave);
          p.Token = Guid.NewGuid().ToString("N");
          return new Dictionary<string, object> { { "token", p.Token }, { "punto", Respuesta("nombre", p.Nombre) } };

        case "agenteImpresion/trabajos":
        case "agenteImpresion/confirmar":
          foreach (Punto q in puntos.Values)
            if (q.Token != null && q.Token == token) p = q;
          if (p == null)
          {
            codigo = 401;
            return Respuesta("error", "Token desconocido");
          }
          if (ruta == "agenteImpresion/trabajos") return Respuesta("trabajos", p.Trabajos);
          string id = Texto(d, "id");
          p.Trabajos.RemoveAll(delegate(Dictionary<string, object> t) { return t["id"].ToString() == id; });
          confirmaciones.Add(new Dictionary<string, object> {
            { "id", d["id"] }, { "punto", p.Nombre }, { "ok", d["ok"] }, { "error", d["error"] }
          });
          return Respuesta("ok", true);

        case "puntos/codigo":
          p = BuscarPunto(Texto(d, "punto"));
          // Se generó otro código: the agent linked with the old one is refused from now on.
          p.Token = null;
          string nuevo = "";
          for (int i = 0; i < 4; i++) nuevo += "ABCDEFGHJKLMNPQRSTUVWXYZ"[azar.Next(24)];
          nuevo += "-" + azar.Next(2000, 10000);
          codigos[nuevo] = p;
          return Respuesta("codigo", nuevo);

        case "puntos/ticket":
          p = BuscarPunto(Texto(d, "punto"));
          var trabajo = new Dictionary<string, object> { { "id", ++ultimoId } };
          foreach (string k in new[] { "texto", "impresora", "letra", "interlineado" })
            if (d.ContainsKey(k)) trabajo[k] = d[k];
          p.Trabajos.Add(trabajo);
          return Respuesta("id", ultimoId);

        case "puntos/confirmaciones":
          return Respuesta("confirmaciones", confirmaciones);
      }
      codigo = 404;
      return Respuesta("error", "Ruta desconocida");
    }

    Punto BuscarPunto(string nombre)
    {
      Punto p;
      if (!puntos.TryGetValue(nombre, out p)) puntos[nombre] = p = new Punto { Nombre = nombre };
      return p;
    }

    static string Texto(Dictionary<string, object> d, string clave)
    {
      object v;
      return d.TryGetValue(clave, out v) && v != null ? v.ToString() : "";
    }

    static Dictionary<string, object> Respuesta(string clave, object valor)
    {
      return new Dictionary<string, object> { { clave, valor } };
    }
  }
}
