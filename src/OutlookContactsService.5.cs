namespace SelveLor.Services;

public partial class OutlookContactsService : IDisposable
{
}
