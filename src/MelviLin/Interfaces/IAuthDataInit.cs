namespace MelviLin.Interfaces;

public interface IAuthDataInit
{
    /// <summary>Seeds the initial data when k is the configured key; returns what was inserted.</summary>
    List<string> Init(string k);
}
