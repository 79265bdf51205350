using NAudio.Wave;
namespace KitRendimiento.Servicios;

/// <summary>Un audio terminado: los datos listos para escribir a un .wav.</summary>
public record GrabacionAudio(byte[] Datos, WaveFormat Formato, float Pico);
