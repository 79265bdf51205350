using System.Runtime.InteropServices;
using NAudio.Wave;

namespace KitRendimiento.Servicios;

/// <summary>
/// Audífonos y micrófonos del sistema, con una prueba sonora de cada uno. No se
/// añade ningún programa: todo pasa por la pila de audio propia de Windows, la
/// misma que usaría la aplicación Sonido.
/// </summary>
public static class AudioPerifericos
{
    /// <summary>
    /// El tipo, la ubicación y el puerto del jack al que está conectado el
    /// dispositivo (KSJACK_DESCRIPTION), y si hay algo enchufado. Es el dato que
    /// hace falta cuando un plug en 3,5 mm aparece con un micrófono detrás: la
    /// marca del auricular no se informa por ninguna vía del sistema, pero el
    /// jack al que está conectado sí.
    /// </summary>
    public record Jack(int Tipo, int Ubicacion, int Puerto, bool Conectado)
    {
        /// <summary>
        /// Un jack al que se puede enchufar un dispositivo: conectado por jack,
        /// o por jack además de integrado, con algo enchufado y de un tipo de
        /// conector analógico. Los jacks internos, las salidas S/PDIF, HDMI o
        /// DisplayPort quedan fuera.
        /// </summary>
        public bool EsJack => Puerto is 0 or 2
            && Conectado && Tipo is 1 or 2 or 7 or 11;

        /// <summary>
        /// El altavoz del propio equipo, no un jack para conectar uno.
        /// </summary>
        public bool Integrado => Puerto == 1;

        /// <summary>
        /// El conector, que también da idea del dispositivo: el de 3,5 mm es el
        /// que usan los audífonos e iPods, el de 6,3 mm los equipos de estudio.
        /// </summary>
        public string Conector => Tipo == 2 ? "6,3 mm" : "3,5 mm";

        public string Lugar => Ubicacion switch
        {
            1 => " trasero",
            2 => " frontal",
            3 => " izquierdo",
            4 => " derecho",
            _ => "",
        };
    }

    /// <summary>
    /// Si el dispositivo está enchufado a un jack externo y a cuál. WASAPI no
    /// expone el plug and play de un dispositivo de audio, pero su topología sí:
    /// el KS jack sink de un micrófono y el dispositivo de eventos de jack de un
    /// altavoz. Solo el comienzo de esa topología es tipado (IPart); el jack se
    /// lee de la interfaz que la implementa, interna a NAudio, por reflexión —
    /// el mismo cast que haría con un IUnknown propio.
    /// </summary>
    public static Jack? LeerJack(NAudio.CoreAudioApi.MMDevice dispositivo)
    {
        try
        {
            // Las interfaces de una parte se piden a la parte, no al conector.
            if (dispositivo.DeviceTopology.GetConnector(0).ConnectedTo.Part.JackDescription
                    is { } ksJack
                && CampoJack?.GetValue(ksJack) is IDescripcionJack descripciones
                && descripciones.GetJackCount(out uint n) == 0 && n > 0
                && descripciones.GetJackDescription(0, out var jack) == 0)
                return new Jack(jack.Tipo, jack.Ubicacion, jack.Puerto,
                    jack.Conectado != 0);
        }
        catch (Exception ex) when (ex is COMException or InvalidCastException
            or NotImplementedException or NullReferenceException) { }
        return null;
    }

    /// <summary>
    /// This reflects a non-public field of NAudio. If the field does not exist, the value is null
    /// and LeerJack returns null for every device instead of throwing.
    /// </summary>
    private static readonly System.Reflection.FieldInfo? CampoJack =
        typeof(NAudio.CoreAudioApi.KsJackDescription).GetField("ksJackDescriptionInterface",
            System.Reflection.BindingFlags.Instance
            | System.Reflection.BindingFlags.NonPublic);

    /// <summary>Layout exacto del C (KSJACK_DESCRIPTION, ksmedia.h).</summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct DescripcionJack
    {
        /// <summary>
        /// The field order and widths have to match KSJACK_DESCRIPTION exactly, because the COM
        /// call fills this struct by position.
        /// </summary>
        public uint Canales, Color;
        public int Tipo, Ubicacion, Generica, Puerto, Conectado;
    }

    /// <summary>
    /// The vtable order matters: GetJackCount has to come before GetJackDescription, just as in the
    /// native interface.
    /// </summary>
    [ComImport, Guid("4509F757-2D46-4637-8E62-CE7DB944F57B"),
        InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IDescripcionJack
    {
        [PreserveSig]
        int GetJackCount(out uint cantidad);
        [PreserveSig]
        int GetJackDescription(uint indice, out DescripcionJack descripcion);
    }

    /// <summary>Dispositivos de audio. Salidas y entradas de WASAPI, vigentes y presentes.</summary>
    public static IEnumerable<Periferico> Dispositivos()
    {
        using var lector = new NAudio.CoreAudioApi.MMDeviceEnumerator();
        var lista = new List<(Periferico p, Jack? jack, NAudio.CoreAudioApi.DataFlow sentido)>();
        foreach (var (sentido, estado) in new (NAudio.CoreAudioApi.DataFlow,
            NAudio.CoreAudioApi.DeviceState)[]
        {
            (NAudio.CoreAudioApi.DataFlow.Capture, NAudio.CoreAudioApi.DeviceState.Active),
            (NAudio.CoreAudioApi.DataFlow.Render, NAudio.CoreAudioApi.DeviceState.Active),
        })
            foreach (var d in lector.EnumerateAudioEndPoints(sentido, estado))
                using (d)
                    lista.Add((new Periferico(d.FriendlyName,
                        sentido == NAudio.CoreAudioApi.DataFlow.Capture
                            ? "Entrada de audio" : "Salida de audio",
                        "Audio de Windows", "", "Disponible", d.ID,
                        Software: null)
                    { IdPnp = "SWD\\MMDEVAPI\\" + d.ID }, Jack: LeerJack(d), sentido));

        // If any input is on an analog jack, output jacks are named as a headset with a
        // microphone; otherwise they are plain headphones.
        bool hayAudifonos = lista.Any(x => x.sentido == NAudio.CoreAudioApi.DataFlow.Capture
            && x.jack is { EsJack: true });
        foreach (var (p, jack, sentido) in lista)
        {
            // This takes the text in the last parentheses of the name and allows one level of
            // nested parentheses, so "Altavoces (Realtek(R) Audio)" gives "Realtek(R) Audio". If
            // there is no match, the group is empty.
            string grupo = System.Text.RegularExpressions.Regex
                .Match(p.Nombre, @"\(([^)]*(?:\([^)]*\))?[^)]*)\)\s*$").Groups[1].Value;
            string de = grupo.Length > 0 ? " · " + grupo : "";
            yield return jack?.EsJack == true
                ? sentido == NAudio.CoreAudioApi.DataFlow.Render
                    ? p with
                    {
                        Nombre = hayAudifonos ? "Audífono con micrófono" : "Audífonos",
                        // El plug no informa la marca por ningún canal; el jack,
                        // aunque no identifique el modelo, sí lo clasifica.
                        Detalle = "Conectado al jack de " + jack.Conector + de
                            + " · un plug analógico no informa la marca"
                    }
                    : p with
                    {
                        Nombre = "Micrófono del audífono",
                        Detalle = "Conectado al jack de " + jack.Conector + de
                            + " · un plug analógico no informa la marca"
                    }
                : jack is { Integrado: true }
                    ? p with
                    {
                        Nombre = sentido == NAudio.CoreAudioApi.DataFlow.Render
                            ? "Altavoz integrado" : "Micrófono integrado",
                        Detalle = "Del propio equipo" + de
                    }
                    : p;
        }
    }

    /// <summary>Volumen y formato de la mezcla: sin tocar nada.</summary>
    public static (int volumen, int canales, int muestreo) Leer(string id)
    {
        using var lector = new NAudio.CoreAudioApi.MMDeviceEnumerator();
        using var dispositivo = lector.GetDevice(id);
        var formato = dispositivo.AudioClient.MixFormat;
        return (
            (int)Math.Round(dispositivo.AudioEndpointVolume.MasterVolumeLevelScalar * 100),
            formato.Channels, formato.SampleRate);
    }

    public static void Volumen(string id, int porcentaje)
    {
        using var lector = new NAudio.CoreAudioApi.MMDeviceEnumerator();
        using var dispositivo = lector.GetDevice(id);
        // The percentage is clamped to 0–100 and mapped to 0–1, so 150 becomes full volume and -5
        // becomes mute.
        dispositivo.AudioEndpointVolume.MasterVolumeLevelScalar =
            Math.Clamp(porcentaje, 0, 100) / 100f;
    }

    /// <summary>
    /// Graba del micrófono elegido unos cinco segundos de audio crudo, con el
    /// formato de la mezcla de Windows. El pico global del dispositivo —lo que el
    /// usuario está diciendo— se muestrea aparte por la barra de nivel.
    /// </summary>
    public static async Task<GrabacionAudio> Grabar(string id, IProgress<float> progreso,
        CancellationToken cancelar)
    {
        using var lector = new NAudio.CoreAudioApi.MMDeviceEnumerator();
        using var dispositivo = lector.GetDevice(id);
        using var captura = new NAudio.CoreAudioApi.WasapiCapture(dispositivo);
        using var datos = new MemoryStream();
        // Continuations run asynchronously, so whatever awaits the recording never resumes on the
        // capture thread that raises RecordingStopped.
        var final = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        captura.RecordingStopped += (_, e) =>
        {
            if (e.Exception != null) final.TrySetException(e.Exception);
            else final.TrySetResult();
        };
        // DataAvailable can fire while the loop runs; only the first BytesRecorded bytes of the
        // buffer are valid.
        captura.DataAvailable += (_, e) => datos.Write(e.Buffer, 0, e.BytesRecorded);
        float pico = 0;
        captura.StartRecording();
        try
        {
            // Cinco segundos o hasta que el usuario decida parar.
            for (int i = 0; i < 40 && !final.Task.IsCompleted; i++)
            {
                // 40 ticks of 125 ms make up five seconds. Cancelling throws out of the delay, but
                // the finally block still stops the capture.
                await Task.Delay(125, cancelar);
                float v = dispositivo.AudioMeterInformation.MasterPeakValue;
                pico = Math.Max(v, pico);
                progreso.Report(v);
            }
        }
        finally
        {
            captura.StopRecording();
            // If RecordingStopped has not fired within 3 s, this throws TimeoutException; a
            // capture error is thrown from here too.
            await final.Task.WaitAsync(TimeSpan.FromSeconds(3));
        }
        // The peak is the highest meter reading seen across the ticks. The data keeps the mix
        // format, which is usually float at the device rate, not PCM.
        return new GrabacionAudio(datos.ToArray(), captura.WaveFormat, pico);
    }

    /// <summary>
    /// Una nota de prueba con los tres reguladores: graves 180 Hz, medios 1,1 kHz
    /// y agudos 4 kHz, de forma que el control inferior se oiga. El tono suma
    /// senos de 130 Hz, 1050 Hz y 4600 Hz.
    /// </summary>
    public static async Task Tono(string salida, int canales, float graves, float medios,
        float agudos, CancellationToken cancelar)
    {
        await Reproducir(salida, new TonoEstereo(canales, graves, medios, agudos).ToWaveProvider(),
            cancelar);
    }

    private sealed class TonoEstereo : ISampleProvider
    {
        private int _canales;
        private const int Duracion = 96000; // 2 s a 48 kHz.
        private readonly NAudio.Dsp.BiQuadFilter[] _bandas;
        private int _posicion;

        public TonoEstereo(int canales, float graves, float medios, float agudos)
        {
            _canales = canales;
            // The output format is always stereo at 48 kHz, whatever the mask says; the filters
            // and Duracion assume that same rate.
            WaveFormat = WaveFormat.CreateIeeeFloatWaveFormat(48000, 2);
            _bandas =
            [
                NAudio.Dsp.BiQuadFilter.LowShelf(48000, 180, 1f, graves),
                NAudio.Dsp.BiQuadFilter.PeakingEQ(48000, 1100, 0.9f, medios),
                NAudio.Dsp.BiQuadFilter.HighShelf(48000, 4000, 1f, agudos),
            ];
        }

        public WaveFormat WaveFormat { get; }

        public int Read(float[] buffer, int offset, int count)
        {
            // Each frame is two samples, so a request for count floats yields at most count/2
            // frames, capped by what is left of the 96000-frame tone; returning 0 once the tone is
            // used up is what ends playback.
            int cuadros = Math.Min(count / 2, Duracion - _posicion);
            for (int i = 0; i < cuadros; i++)
            {
                // Ataque y caída de 25 ms para no hacer clic.
                double t = _posicion * (2 * Math.PI / 48000);
                // The envelope ramps over 1200 frames, which is 25 ms at 48 kHz: at frame 600 the
                // gain is 0.5, and it falls the same way over the last 1200 frames.
                double envolvente = Math.Clamp(Math.Min(_posicion, Duracion - _posicion) / 1200.0,
                    0, 1);
                // The three sines each peak at 1, so the sum stays within ±0.12 before the
                // filters; that leaves headroom for shelf and peak boosts without clipping.
                float v = (float)(0.04 * envolvente * (
                    Math.Sin(t * 130) + Math.Sin(t * 1050) + Math.Sin(t * 4600)));
                foreach (var banda in _bandas) v = banda.Transform(v);
                // Bit 1 of the channel mask feeds the left channel and bit 2 the right, so 3 plays
                // both, 1 or 2 plays one side, and 0 gives silence for the full two seconds.
                buffer[offset + i * 2] = (_canales & 1) != 0 ? v : 0;
                buffer[offset + i * 2 + 1] = (_canales & 2) != 0 ? v : 0;
                _posicion++;
            }
            return cuadros * 2;
        }
    }

    /// <summary>Reproduce lo grabado a través del dispositivo predeterminado.</summary>
    public static async Task Escuchar(GrabacionAudio grabacion, CancellationToken cancelar)
    {
        using var lector = new NAudio.CoreAudioApi.MMDeviceEnumerator();
        using var defecto =
            lector.GetDefaultAudioEndpoint(NAudio.CoreAudioApi.DataFlow.Render,
                NAudio.CoreAudioApi.Role.Multimedia);
        // The raw bytes are read back in their recorded format; if Formato does not match Datos,
        // they play as noise.
        using var datos = new RawSourceWaveStream(new MemoryStream(grabacion.Datos),
            grabacion.Formato);
        await Reproducir(defecto.ID, datos, cancelar);
    }

    /// <summary>Guarda lo grabado como .wav, en el formato con que se grabó.</summary>
    public static void Exportar(GrabacionAudio grabacion, string destino)
    {
        using var datos = new RawSourceWaveStream(new MemoryStream(grabacion.Datos),
            grabacion.Formato);
        WaveFileWriter.CreateWaveFile(destino, datos);
    }

    private static async Task Reproducir(string id, IWaveProvider fuente,
        CancellationToken cancelar)
    {
        using var lector = new NAudio.CoreAudioApi.MMDeviceEnumerator();
        using var dispositivo = lector.GetDevice(id);
        // Shared mode with a 100 ms buffer and no event callback. A source whose format the mix
        // cannot take makes Init throw.
        using var reproductor = new WasapiOut(dispositivo,
            NAudio.CoreAudioApi.AudioClientShareMode.Shared, false, latency: 100);
        var final = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        reproductor.PlaybackStopped += (_, e) =>
        {
            if (e.Exception != null) final.TrySetException(e.Exception);
            else final.TrySetResult();
        };
        reproductor.Init(fuente);
        reproductor.Play();
        try
        {
            // Playback is bounded at 12 s. A timeout or cancellation throws, and the finally block
            // still stops the player.
            await final.Task.WaitAsync(TimeSpan.FromSeconds(12), cancelar);
        }
        finally
        {
            reproductor.Stop();
        }
    }
}

/// <summary>Lo capturado: datos crudos más el formato de la mezcla que se usó.</summary>
public sealed record GrabacionAudio(byte[] Datos, WaveFormat Formato, float Pico);
