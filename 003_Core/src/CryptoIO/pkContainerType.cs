namespace CryptoIO
{
    /// <summary>
    /// Тип контейнера ключей (Provider.GetContainerType)
    /// </summary>
    public enum pkContainerType
    {
        pkASN,
        pkQLB,
        pkBZ,
        pkJKS
    }
}
