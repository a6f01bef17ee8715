/// <summary>A rig that answered the pool search. Trusted only when it proved the same pool key.</summary>
class RigFound
{
    public string Ip = string.Empty, Name = string.Empty, AppSha = string.Empty, Ver = string.Empty;
    public int Port;
    public bool Trusted;
}
