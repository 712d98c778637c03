namespace CalsaLor { public class PtzPreset { public string Token,Name; public override string ToString(){ return string.IsNullOrWhiteSpace(Name)?Token:Name; } } }
