using System.Text;

namespace Dalsavik.Tests.Chat;

/// <summary>
/// Writes a tiny llama-architecture GGUF (one layer, 64 wide, F32) whose weights make it answer
/// " hello" to every prompt: all tokens embed to ones and only that token's output row is non-zero.
/// </summary>
public static class TinyGguf
{
    /// <summary>
    /// Heads 4 over Embd 64 gives 16 dimensions per head.
    /// </summary>
    private const int Embd = 64, Ff = 128, Heads = 4;
    public const string Word = "hello";

    public static void Write(string path)
    {
        // Token ids 0, 1 and 2 match the unknown, bos and eos ids written in the metadata below.
        var tokens = new List<string> { "<unk>", "<s>", "</s>" };
        tokens.AddRange(Enumerable.Range(0, 256).Select(b => $"<0x{b:X2}>"));
        tokens.Add("\u2581" + Word);
        var vocab = tokens.Count;
        // One type per token by index range: <unk>, the two control tokens, the 256 byte tokens,
        // then the word.
        var types = tokens.Select((_, i) => i == 0 ? 2 : i < 3 ? 3 : i < 259 ? 6 : 1).ToArray();

        // With zero norm weights, every block adds nothing and the embedding of ones reaches
        // output_norm unchanged. Only the last output row (indices 259 × 64 onward) is ones, so "
        // hello" scores 64 and every other token scores 0.
        var tensors = new List<(string Name, long[] Dims, float[] Data)>
        {
            ("token_embd.weight", [Embd, vocab], Fill(Embd * vocab, _ => 1f)),
            ("output_norm.weight", [Embd], Fill(Embd, _ => 1f)),
            ("output.weight", [Embd, vocab], Fill(Embd * vocab, i => i / Embd == vocab - 1 ? 1f : 0f)),
            ("blk.0.attn_norm.weight", [Embd], new float[Embd]),
            ("blk.0.attn_q.weight", [Embd, Embd], new float[Embd * Embd]),
            ("blk.0.attn_k.weight", [Embd, Embd], new float[Embd * Embd]),
            ("blk.0.attn_v.weight", [Embd, Embd], new float[Embd * Embd]),
            ("blk.0.attn_output.weight", [Embd, Embd], new float[Embd * Embd]),
            ("blk.0.ffn_norm.weight", [Embd], new float[Embd]),
            ("blk.0.ffn_gate.weight", [Embd, Ff], new float[Embd * Ff]),
            ("blk.0.ffn_up.weight", [Embd, Ff], new float[Embd * Ff]),
            ("blk.0.ffn_down.weight", [Ff, Embd], new float[Ff * Embd]),
        };

        using var w = new BinaryWriter(File.Create(path));
        w.Write(Encoding.ASCII.GetBytes("GGUF"));
        // The magic is followed by the version and then the tensor count. The key/value count
        // comes after that, so the order of these writes is fixed.
        w.Write(3u);
        w.Write((ulong)tensors.Count);
        // Values are written lazily so that each one follows its key. 9u opens an array: element
        // tag, count, then elements, using the same tags that Str, U32 and the float key write.
        var kv = new List<(string Key, Action Value)>
        {
            ("general.architecture", () => Str(w, "llama")),
            ("general.name", () => Str(w, "tiny")),
            ("llama.context_length", () => U32(w, 512)),
            ("llama.embedding_length", () => U32(w, Embd)),
            ("llama.block_count", () => U32(w, 1)),
            ("llama.feed_forward_length", () => U32(w, Ff)),
            ("llama.attention.head_count", () => U32(w, Heads)),
            ("llama.attention.head_count_kv", () => U32(w, Heads)),
            ("llama.attention.layer_norm_rms_epsilon", () => { w.Write(6u); w.Write(1e-5f); }),
            ("tokenizer.ggml.model", () => Str(w, "llama")),
            ("tokenizer.ggml.tokens", () => { w.Write(9u); w.Write(8u); w.Write((ulong)vocab); tokens.ForEach(t => Raw(w, t)); }),
            ("tokenizer.ggml.scores", () => { w.Write(9u); w.Write(6u); w.Write((ulong)vocab); for (var i = 0; i < vocab; i++) w.Write(0f); }),
            ("tokenizer.ggml.token_type", () => { w.Write(9u); w.Write(5u); w.Write((ulong)vocab); foreach (var t in types) w.Write(t); }),
            ("tokenizer.ggml.bos_token_id", () => U32(w, 1)),
            ("tokenizer.ggml.eos_token_id", () => U32(w, 2)),
            ("tokenizer.ggml.unknown_token_id", () => U32(w, 0)),
            ("tokenizer.chat_template", () => Str(w,
                "{% for m in messages %}{{'<|im_start|>' + m['role'] + '\n' + m['content'] + '<|im_end|>\n'}}{% endfor %}{% if add_generation_prompt %}{{'<|im_start|>assistant\n'}}{% endif %}")),
        };
        w.Write((ulong)kv.Count);
        foreach (var (key, value) in kv) { Raw(w, key); value(); }

        // Offsets are relative to the start of the data section, with each tensor rounded up to 32
        // bytes. For example, token_embd has 64 × 260 × 4 = 66560 bytes, already a multiple of 32.
        ulong offset = 0;
        foreach (var (name, dims, data) in tensors)
        {
            Raw(w, name);
            w.Write((uint)dims.Length);
            foreach (var d in dims) w.Write((ulong)d);
            w.Write(0u); // F32
            w.Write(offset);
            offset += Align((ulong)data.Length * 4);
        }
        // The data section starts on a 32-byte boundary, and each tensor is padded so that the
        // offsets computed above hold.
        Pad(w);
        foreach (var (_, _, data) in tensors)
        {
            foreach (var f in data) w.Write(f);
            Pad(w);
        }
    }

    private static float[] Fill(int n, Func<int, float> value) => Enumerable.Range(0, n).Select(value).ToArray();
    /// <summary>
    /// Rounds up to a multiple of 32, for example 100 → 128 and 256 → 256.
    /// </summary>
    private static ulong Align(ulong n) => (n + 31) / 32 * 32;
    private static void Pad(BinaryWriter w) { while (w.BaseStream.Position % 32 != 0) w.Write((byte)0); }
    private static void Raw(BinaryWriter w, string s) { var b = Encoding.UTF8.GetBytes(s); w.Write((ulong)b.Length); w.Write(b); }
    private static void Str(BinaryWriter w, string s) { w.Write(8u); Raw(w, s); }
    private static void U32(BinaryWriter w, uint v) { w.Write(4u); w.Write(v); }
}
