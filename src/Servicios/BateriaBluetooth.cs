using System.Buffers.Binary;
using System.Diagnostics;
using System.Globalization;
using Windows.Devices.Bluetooth.Advertisement;

namespace KitRendimiento.Servicios;

/// <summary>Servicio Battery (0x180F) leído mediante GATT para el hardware que lo expone.</summary>
public static class BateriaBluetooth
{
    /// <summary>Última medida por dispositivo, en memoria.</summary>
    private static readonly Dictionary<string, (LecturaAirPods Lectura, DateTime Cuando)> Ultimas = new();

    /// <summary>Última salida útil visible por dispositivo; comparte la vigencia de sesión.</summary>
    private static readonly Dictionary<string, (string Texto, DateTime Cuando)> Textos = new();

    /// <summary>
    /// Identificador de los pares AirPods: la dirección Bluetooth si Windows la entrega;
    /// en su defecto el contenedor, que el Registro de emparejamientos sí publica.
    /// </summary>
    public static string ClaveAirPods(Periferico p)
        => p.DireccionBluetooth ?? p.ContenedorBluetooth.ToString();

    public static void Guardar(Periferico p, LecturaAirPods lectura)
    {
        lock (Ultimas)
        {
            Ultimas[ClaveAirPods(p)] = (lectura, DateTime.Now);
        }
    }

    public static (LecturaAirPods Lectura, DateTime Cuando)? Ultima(Periferico p)
    {
        lock (Ultimas)
        {
            return Ultimas.TryGetValue(ClaveAirPods(p), out var encontrada) ? encontrada : null;
        }
    }

    /// <summary>
    /// Identificador usado por la memoria corta de periféricos: AirPods conserva
    /// deliberadamente su propio contrato de varias transiciones; los demás dispositivos
    /// usan el contenedor o dirección y, en última instancia, la clave habitual.
    /// </summary>
    public static string ClaveDispositivo(Periferico p)
    {
        if (p.EsAirPods)
        {
            return "airpods:" + ClaveAirPods(p);
        }

        // When the container is present it takes priority over the address, so a device keeps the
        // same key whichever one Windows reports later.
        if (p.ContenedorBluetooth != Guid.Empty)
        {
            return "bt:" + p.ContenedorBluetooth;
        }

        if (p.DireccionBluetooth is not null)
        {
            return "bt:" + p.DireccionBluetooth;
        }

        // The last-resort key combines Clave, Tipo and Nombre. Two devices with the same three
        // values share one entry.
        return $"{p.Clave}|{p.Tipo}|{p.Nombre}";
    }

    public static void GuardarTexto(Periferico p, string texto)
    {
        lock (Textos)
        {
            Textos[ClaveDispositivo(p)] = (texto, DateTime.Now);
        }
    }

    public static (string Texto, DateTime Cuando)? UltimoTexto(Periferico p)
    {
        lock (Textos)
        {
            return Textos.TryGetValue(ClaveDispositivo(p), out var encontrada) ? encontrada : null;
        }
    }

    public static string Texto(LecturaAirPods l, bool corto = false)
    {
        // A missing level shows as "—". Approximate readings show "≈" before every known level.
        string Valor(int? nivel) => nivel is null ? "—" : $"{(l.Aproximada ? "≈" : "")}{nivel} %";
        return corto
            ? $"Batería I {Valor(l.Izquierdo)} · D {Valor(l.Derecho)}"
            : $"Izquierdo {Valor(l.Izquierdo)} · derecho {Valor(l.Derecho)} · estuche {Valor(l.Estuche)}";
    }

    private const string PropContenedor = "System.Devices.ContainerId";
    private const string PropDireccion = "System.Devices.Aep.DeviceAddress";

    /// <summary>Devuelve null cuando el accesorio no expone el servicio GATT de Battery.</summary>
    public static async Task<int?> LeerGatt(Periferico accesorio, CancellationToken cancelar)
    {
        // With no container and no address there is nothing to match against, so no devices are
        // enumerated.
        if (accesorio.ContenedorBluetooth == Guid.Empty && accesorio.DireccionBluetooth is null)
        {
            return null;
        }

        // Un CM-780 puede aparecer también como HID, audio, clase serie y varios
        // parientes BLE. Solo se abren dispositivos cuyo propio par del Registro
        // coincide exactamente con el contenedor o la dirección descubiertos.
        var candidatos = await Windows.Devices.Enumeration.DeviceInformation.FindAllAsync(
            Windows.Devices.Bluetooth.BluetoothLEDevice.GetDeviceSelectorFromPairingState(true),
            [PropContenedor, PropDireccion],
            Windows.Devices.Enumeration.DeviceInformationKind.AssociationEndpoint).AsTask(cancelar);

        foreach (var candidato in candidatos)
        {
            var contenedor = candidato.Properties.GetValueOrDefault(PropContenedor);
            // Separators are removed so that "AA:BB:…" compares equal to the bare hex form used by
            // DireccionBluetooth, ignoring case.
            var direccion = (candidato.Properties.GetValueOrDefault(PropDireccion) as string)?.Replace(":", "").Replace("-", "");
            // A candidate is skipped unless it matches a non-empty container or a non-null
            // address. An empty Guid never counts as a match.
            if (!(accesorio.ContenedorBluetooth != Guid.Empty && Equals(contenedor, accesorio.ContenedorBluetooth)) &&
                !(accesorio.DireccionBluetooth is not null && string.Equals(direccion, accesorio.DireccionBluetooth, StringComparison.OrdinalIgnoreCase)))
            {
                continue;
            }

            using var dispositivo = await Windows.Devices.Bluetooth.BluetoothLEDevice.FromIdAsync(candidato.Id).AsTask(cancelar);
            if (dispositivo is null)
            {
                continue;
            }

            var servicios = await dispositivo.GetGattServicesForUuidAsync(
                Windows.Devices.Bluetooth.GenericAttributeProfile.GattServiceUuids.Battery,
                Windows.Devices.Bluetooth.BluetoothCacheMode.Cached).AsTask(cancelar);
            if (servicios.Status != Windows.Devices.Bluetooth.GenericAttributeProfile.GattCommunicationStatus.Success)
            {
                continue;
            }

            int? valor = null;
            foreach (var servicio in servicios.Services)
            {
                using (servicio)
                {
                    // Once a level has been found, the remaining services are still iterated, but
                    // only so that each one is disposed.
                    if (valor is not null)
                    {
                        continue;
                    }

                    var caracteristicas = await servicio.GetCharacteristicsForUuidAsync(
                        Windows.Devices.Bluetooth.GenericAttributeProfile.GattCharacteristicUuids.BatteryLevel).AsTask(cancelar);
                    if (caracteristicas.Status != Windows.Devices.Bluetooth.GenericAttributeProfile.GattCommunicationStatus.Success)
                    {
                        continue;
                    }

                    foreach (var caracteristica in caracteristicas.Characteristics)
                    {
                        var lectura = await caracteristica.ReadValueAsync(
                            Windows.Devices.Bluetooth.BluetoothCacheMode.Uncached).AsTask(cancelar);
                        if (lectura.Status != Windows.Devices.Bluetooth.GenericAttributeProfile.GattCommunicationStatus.Success ||
                            lectura.Value.Length != 1)
                        {
                            continue;
                        }

                        using var reader = Windows.Storage.Streams.DataReader.FromBuffer(lectura.Value);
                        var nivel = reader.ReadByte();
                        if (nivel <= 100)
                        {
                            valor = nivel;
                            break;
                        }
                    }
                }
            }

            // Windows a veces enumera dos pares lógicos con el mismo contenedor/dirección.
            // Si el primero carece del servicio Battery, el segundo puede sí exponerlo.
            if (valor is not null)
            {
                return valor;
            }
        }

        return null;
    }

    /// <summary>
    /// Decodifica la carga de fabricante del formato proximity pairing de Apple.
    /// El modo 00 publica niveles exactos junto con la dirección; el modo 01 publica
    /// niveles aproximados en decenas para cada lado y el estuche.
    /// </summary>
    public static LecturaAirPods? DecodificarAirPods(ReadOnlySpan<byte> datos, ulong emisor, ulong? direccionEmparejada)
    {
        // Accepts only a proximity-pairing record: type 0x07, declared length byte plus the two
        // header bytes equal to the span length, and 0x20 as the high byte of the little-endian
        // model word. Anything shorter than 5 bytes is rejected before any index is read.
        if (datos.Length < 5 || datos[0] != 0x07 || datos[1] + 2 != datos.Length || datos[4] != 0x20)
        {
            return null;
        }

        var modelo = BinaryPrimitives.ReadUInt16LittleEndian(datos.Slice(3, 2));
        if (modelo is not (0x2002 or 0x200A or 0x200E or 0x200F or 0x2013 or 0x2014 or 0x2019 or 0x201B or 0x2024 or 0x2027))
        {
            return null;
        }

        // Each nibble is a level in tens. For example, 7 gives 70 and 0xA gives 100, while 0xB–0xF
        // give null, meaning unknown.
        int? Aproximado(int dato) => dato <= 0xA ? dato * 10 : null;
        // The top bit is masked off before the range check. For example, 0xB2 gives 0x32 = 50 and
        // is kept, while 0xE5 gives 0x65 = 101 and becomes null.
        int? Exacto(byte dato) => (dato & 0x7F) <= 100 ? dato & 0x7F : null;

        // Mode 00 needs at least 15 bytes because it reads the address from bytes 5–10 and the
        // levels from bytes 12–14. Left comes from byte 13 and right from byte 12, so these two
        // must not be swapped.
        if (datos[2] == 0x00 && datos.Length >= 15)
        {
            // The same six bytes are built in both orders: bytes 5..10 give "original" and bytes
            // 10..5 give "invertida". A match in either order counts, so the paired address can be
            // stored in either byte order.
            ulong original = 0, invertida = 0;
            for (int i = 0; i < 6; i++)
            {
                original = (original << 8) | datos[5 + i];
                invertida = (invertida << 8) | datos[10 - i];
            }
            // En el espacio de identidades de 48 bits BR/EDR que publica el Registro,
            // Apple envía la MAC en orden inverso; no reinterpretamos la batería como MAC.
            var coincide = direccionEmparejada is { } esperada && (original == esperada || invertida == esperada);
            return new LecturaAirPods(Exacto(datos[13]), Exacto(datos[12]), Exacto(datos[14]), false, coincide, modelo);
        }

        // Mode 01 is accepted only at exactly 27 bytes. Any other mode or length gives null, so
        // the caller skips the record.
        if (datos[2] != 0x01 || datos.Length != 27)
        {
            return null;
        }

        // When bit 0x20 of byte 5 is clear, the high nibble of byte 6 is the left level. When it
        // is set, the nibbles swap sides.
        var izquierdoPrimero = (datos[5] & 0x20) == 0;
        var altoPrimero = Aproximado(datos[6] >> 4);
        var bajoPrimero = Aproximado(datos[6] & 0x0F);
        var izquierdo = izquierdoPrimero ? altoPrimero : bajoPrimero;
        var derecho = izquierdoPrimero ? bajoPrimero : altoPrimero;
        var estuche = Aproximado(datos[7] & 0x0F);

        // In mode 01 the identity comes only from the sender address, because this payload carries
        // no address.
        var coincideAnuncio = direccionEmparejada is { } direccion && emisor == direccion;
        return new LecturaAirPods(izquierdo, derecho, estuche, true, coincideAnuncio, modelo);
    }

    /// <summary>
    /// Escucha anuncios Apple de proximidad durante el tiempo indicado. Si varias variantes del
    /// mismo modelo ofrecen niveles parciales complementarios, se conservan: no se fabrican
    /// valores ni se registra una derivación falsa. Cualquier contradicción descarta todo.
    /// </summary>
    public static async Task<LecturaAirPods?> EscanearAirPods(
        string direccion,
        ushort? modeloEsperado,
        TimeSpan tiempo,
        CancellationToken cancelar,
        Action<string>? diagnostico = null)
    {
        // The address is parsed as hex into the same 48-bit form compared by DecodificarAirPods.
        // An unparsable address leaves no identity, so nothing counts as identified.
        ulong? esperada = ulong.TryParse(direccion, System.Globalization.NumberStyles.HexNumber,
            System.Globalization.CultureInfo.InvariantCulture, out var direccionNumerica)
            ? direccionNumerica
            : null;
        var escaner = new BluetoothLEAdvertisementWatcher { ScanningMode = BluetoothLEScanningMode.Passive };
        var puerta = new object();
        LecturaAirPods? identificada = null;
        var total = 0;
        var apple = 0;
        var proximidad = 0;
        // Para los AirPods Pro, la LEFT broadcast puede llegar con potencia aún muy baja.
        // Además de la mejor por emisor, conservamos evidencia parcial por modelo y
        // resolvemos el conjunto al finalizar o en gracia.
        var cercanas = new Dictionary<ulong, (LecturaAirPods Lectura, int Potencia)>();
        var formatos = diagnostico is null ? null : new HashSet<string>();
        void Formato(string formato) { lock (puerta) { formatos?.Add(formato); } }
        var listo = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        var reloj = Stopwatch.StartNew();

        // Sin cargas observadas no existe una clase esperada. Se puede aceptar exactamente
        // un AirPods cercano; dos AirPods distintos siguen constituyendo una ambigüedad, y
        // la fusión posterior continúa rechazando niveles contradictorios y zurdo/diestro
        // incompatibles.
        LecturaAirPods? DecidirCercana()
        {
            // Candidates are ordered by strongest signal, so index 0 is always the nearest sender.
            var candidatas = cercanas.Values.OrderByDescending(x => x.Potencia).ToArray();
            if (candidatas.Length == 1)
            {
                return candidatas[0].Lectura;
            }

            // Un estuche cercano y unos AirPods lejanos siguen siendo un conjunto claro:
            // no se resuelven medidas idénticas de lejanos solo por superar al estuche.
            // Para dispositivos sin clase esperada, en cambio, sí se necesita diferencia
            // suficiente para distinguir el emisor físicamente más próximo.
            if (candidatas.Length == 2 && modeloEsperado is not null &&
                candidatas[1].Potencia >= -45 && candidatas[0].Potencia - candidatas[1].Potencia <= 6)
            {
                var primero = candidatas[0].Lectura;
                var segundo = candidatas[1].Lectura;
                // Identical readings are accepted only if both sides are known. Otherwise they
                // could be two different sets giving equal partial data.
                if (primero == segundo && primero.Izquierdo is not null && primero.Derecho is not null)
                {
                    return primero;
                }

                // La variante de escucha suele ser diestra ($00) mientras que conversación o
                // llamada publica niveles aproximados distintos. Solo se aceptan niveles
                // contradictorios cuando ambos son aproximados y exactamente complementarios.
                if (primero.Aproximada && segundo.Aproximada &&
                    primero.Izquierdo.HasValue != segundo.Izquierdo.HasValue &&
                    primero.Derecho.HasValue != segundo.Derecho.HasValue &&
                    primero.Izquierdo.HasValue != primero.Derecho.HasValue &&
                    (primero.Estuche is null || segundo.Estuche is null || primero.Estuche == segundo.Estuche))
                {
                    return Combinar(primero, segundo);
                }
            }

            // A single dominant sender wins only if it is at least -55 dBm and at least 15 dB
            // stronger than the next. For example, -50 against -70 is accepted, but -50 against
            // -60 is not.
            if (candidatas.Length > 1 && modeloEsperado is not null &&
                candidatas[0].Potencia >= -55 && candidatas[0].Potencia - candidatas[1].Potencia >= 15)
            {
                return candidatas[0].Lectura;
            }

            // If several senders remain ambiguous, no reading is returned rather than guessing.
            return null;
        }

        void Recibido(BluetoothLEAdvertisementWatcher _, BluetoothLEAdvertisementReceivedEventArgs evento)
        {
            Interlocked.Increment(ref total);
            foreach (var datos in evento.Advertisement.GetManufacturerDataByCompanyId(0x004C))
            {
                Interlocked.Increment(ref apple);
                // Apple data longer than a legacy 31-byte advertisement is skipped, so the decoder
                // only sees payloads of that size.
                if (datos.Data.Length > 31)
                {
                    continue;
                }

                using var reader = Windows.Storage.Streams.DataReader.FromBuffer(datos.Data);
                var bytes = new byte[datos.Data.Length];
                reader.ReadBytes(bytes);
                var lectura = BuscarEnAnuncio(bytes, evento.BluetoothAddress, esperada, ref proximidad, formatos is null ? null : Formato);
                if (lectura is null || (lectura.Izquierdo is null && lectura.Derecho is null && lectura.Estuche is null))
                {
                    continue;
                }

                // A distancias habitualmente discretas de Bluetooth LE, -78(+) dBm es el
                // umbral más seguro en esta práctica para evitar un pod o estuche del vecino.
                if (!lectura.Identificada && evento.RawSignalStrengthInDBm < -78)
                {
                    continue;
                }

                lock (puerta)
                {
                    if (lectura.Identificada)
                    {
                        // An exact matched reading is never replaced by an approximate one. An
                        // approximate one is replaced by any newer matched reading.
                        if (identificada is null || identificada.Aproximada || !lectura.Aproximada)
                        {
                            identificada = lectura;
                        }
                    }
                    else if (modeloEsperado is null || modeloEsperado == lectura.Modelo)
                    {
                        var anterior = cercanas.GetValueOrDefault(evento.BluetoothAddress);
                        // Partial readings from the same sender are merged only within the same
                        // model and the same precision. An exact value is therefore never filled
                        // in from an approximate one.
                        if (anterior.Lectura is not null && anterior.Lectura.Modelo == lectura.Modelo && anterior.Lectura.Aproximada == lectura.Aproximada)
                        {
                            lectura = Combinar(lectura, anterior.Lectura);
                        }

                        // The strongest RSSI seen per sender is kept, so a later weak packet does
                        // not lower its rank.
                        cercanas[evento.BluetoothAddress] = (lectura, anterior.Lectura is null
                            ? evento.RawSignalStrengthInDBm
                            : Math.Max(anterior.Potencia, evento.RawSignalStrengthInDBm));
                    }

                    // A matched reading ends the scan at once. Nearby, unmatched readings can end
                    // it only after 2.5 s, and only if both sides are known, so that other senders
                    // have time to appear.
                    if (identificada is not null
                        || (reloj.Elapsed >= TimeSpan.FromSeconds(2.5)
                            && DecidirCercana() is { } cercana && cercana.Izquierdo is not null && cercana.Derecho is not null))
                    {
                        listo.TrySetResult();
                    }
                }
            }
        }

        escaner.Received += Recibido;
        escaner.Start();
        try
        {
            // The scan ends on timeout, on early completion or on cancellation. Cancellation is
            // then thrown, and the finally block still stops the watcher.
            await Task.WhenAny(Task.Delay(tiempo, cancelar), listo.Task);
            cancelar.ThrowIfCancellationRequested();
        }
        finally
        {
            escaner.Stop();
        }

        // The lock is taken because Received may still be running on another thread after Stop.
        lock (puerta)
        {
            diagnostico?.Invoke($"Anuncios BLE: {total}; Apple: {apple}; proximidad: {proximidad}; emisores cercanos con batería: {cercanas.Count}.");
            if (formatos?.Count > 0)
            {
                diagnostico?.Invoke("Formatos BLE observados: " + string.Join(", ", formatos.Order()));
            }

            if (identificada is not null)
            {
                return identificada;
            }

            if (diagnostico is not null)
            {
                foreach (var candidata in cercanas.Values.OrderByDescending(x => x.Potencia))
                {
                    diagnostico($"Candidato {candidata.Lectura.Modelo:X4} · {candidata.Potencia} dBm · I {candidata.Lectura.Izquierdo?.ToString() ?? "-"}, D {candidata.Lectura.Derecho?.ToString() ?? "-"}, E {candidata.Lectura.Estuche?.ToString() ?? "-"}.");
                }
            }

            return DecidirCercana();
        }
    }

    /// <summary>
    /// Known fields of "actual" always take priority, and only its nulls are filled. "Aproximada",
    /// "Identificada" and "Modelo" come from "actual".
    /// </summary>
    private static LecturaAirPods Combinar(LecturaAirPods actual, LecturaAirPods complementaria)
    {
        return actual with
        {
            Izquierdo = actual.Izquierdo ?? complementaria.Izquierdo,
            Derecho = actual.Derecho ?? complementaria.Derecho,
            Estuche = actual.Estuche ?? complementaria.Estuche
        };
    }

    /// <summary>
    /// El proceso de Apple alterna mensajes simétricos largos con mensajes asimétricos
    /// cortos. Solo estos últimos publican niveles por lado; decodificar cualquier carga
    /// Apple dentro de una ventana sobrescribía un valor correcto con uno obsoleto.
    /// </summary>
    private static LecturaAirPods? BuscarEnAnuncio(
        ReadOnlySpan<byte> datos,
        ulong emisor,
        ulong? esperada,
        ref int proximidad,
        Action<string>? formato)
    {
        while (datos.Length >= 2)
        {
            // Each element is a type byte, a length byte and then the payload, so it spans length
            // + 2 bytes. A truncated element ends the parse with null.
            var siguiente = datos[1] + 2;
            if (siguiente > datos.Length)
            {
                return null;
            }

            if (datos[0] == 0x07)
            {
                Interlocked.Increment(ref proximidad);
                if (formato is not null && siguiente >= 5)
                {
                    formato($"modo {datos[2]:X2}, modelo {datos[3]:X2}{datos[4]:X2}, {siguiente} bytes");
                }

                // Only the first record that decodes successfully is returned. Other 0x07 records
                // in the same payload are ignored.
                if (DecodificarAirPods(datos[..siguiente], emisor, esperada) is { } lectura)
                {
                    return lectura;
                }
            }

            datos = datos[siguiente..];
        }

        return null;
    }
}
