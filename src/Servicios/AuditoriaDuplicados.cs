namespace KitRendimiento.Servicios
{
    /// <summary>Un archivo de un grupo de duplicados, con su tamaño en bytes y ya formateado.</summary>
    public record ArchivoDuplicado(string Ruta, string Tipo, long Bytes)
    {
        public string Tamano => Formato.Bytes(Bytes);
    }

    /// <summary>Un grupo de copias exactas, numerado, con su título para mostrar.</summary>
    public record GrupoDuplicado(int Numero, ArchivoDuplicado[] Archivos)
    {
        /// <summary>
        /// Assumes the group has at least one file; the type and size are taken from the first
        /// copy, since all copies are identical.
        /// </summary>
        public string Titulo => $"Grupo {Numero} · {Archivos[0].Tipo} · {Archivos.Length} copias de {Archivos[0].Tamano}";
    }

    /// <summary>Resultado de la búsqueda de duplicados: grupos hallados, archivos revisados y si quedó parcial.</summary>
    public record RevisionDuplicados(GrupoDuplicado[] Grupos, int Revisados, bool Parcial);
}
