using Alreto.Core;
using Alreto.Dsl;

// Two classes that ModuleDslGenerator made during this build, from models.mdl and Speech/speaker.mdl.
var block = new Example.CausalBlock(d_model: 64, heads: 4, hidden: 256);
Console.WriteLine($"Example.CausalBlock          Build [2, 16, 64] -> {block.Build(new Shape(2, 16, 64))}");
var speaker = new Example.Speech.MelSpeaker(sample_rate: 16000, n_fft: 400, hop: 160, n_mels: 80, channels: 256, dilation: 2, embedding_dim: 192);
Console.WriteLine($"Example.Speech.MelSpeaker    Build [2, 16000] -> {speaker.Build(new Shape(2, 16000))}");

// A model of Alreto.Models.Dsl, built and run forward.
var model = new Alreto.Models.Dsl.CausalLM(vocab: 1000, dim: 64, heads: 4, hidden: 256, layers: 2);
model.Build(new Shape(2, 16));
var logits = model.Forward(new Tensor(new Shape(2, 16)));
Console.WriteLine($"Alreto.Models.Dsl.CausalLM   Forward [2, 16] -> {logits.Shape}, spec {model.ToSpec().TypeName}");

// The same .mdl text, checked with ModuleDsl.
var unit = ModuleDsl.Parse(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "models.mdl")));
foreach (var declaration in ModuleDsl.Check(unit).Declarations)
{
    Console.WriteLine($"models.mdl {declaration.Name,-12} result {declaration.Result}");
}
