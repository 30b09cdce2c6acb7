namespace FendeTia;

internal partial class Engine
{
    private bool LocalAuthValid() => throw new System.NotImplementedException("[licence]");
    private void SyncAuthInBackground() => throw new System.NotImplementedException("[licence]");
    public void RestoreAsync(bool manual) => throw new System.NotImplementedException("[licence]");
    private void ClearLocalAuth() => throw new System.NotImplementedException("[licence]");
}
