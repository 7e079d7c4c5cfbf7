#!/usr/bin/python3
"""Stand-in for the Marian zh-en model, which can't be had here.

Writes vocab.tsv, encoder_model_quantized.onnx and decoder_model_merged_quantized.onnx into the
folder given, with exactly the inputs and outputs that MarianOnnxTranslator.RunGreedyDecode feeds
and reads (6 layers, 8 heads, 64 per head, hidden 512). It is a word-by-word dictionary model
computed from its input: the encoder writes, for each source token, the id of its English piece
into the hidden state; at each step the decoder emits the piece of the source token at the
position given by the past length, and end-of-sentence once the source is used up.
"""
import os
import sys

import numpy as np
from onnx import TensorProto, helper, save

LAYERS, HEADS, HEAD_DIM, HIDDEN = 6, 8, 64, 512
EOS, UNK, EMPTY = 0, 1, 2

# Chinese word (or ASCII word) -> English. Covers the self-test probes and the pipe example.
WORDS = [
    ("这也是", "this is also"), ("这是", "this is"), ("一个", "a"), ("Label", "Label"),
    ("输入框", "input box"), ("啊啊啊", "ahhh"), ("点击", "click"), ("此", "this"),
    ("按钮", "button"), ("可", "to"), ("立即", "immediately"), ("清理", "clean up"),
    ("全图", "the whole map"), ("所有", "all"), ("垃圾", "garbage"), ("与", "and"),
    ("灰烬", "ashes"), ("演示", "demo"), ("经历", "experience"), ("巧匠", "artisan"),
    ("技能", "skill"), ("提升", "increased"), ("初始", "initial"), ("物资", "supplies"),
    ("增添", "added"), ("稀有", "rare"), ("材料", "materials"), ("测试", "test"),
    ("开始", "start"), ("游戏", "game"), ("灵气", "spiritual qi"), ("修炼", "cultivation"),
] + [("K%d" % n, "K%d" % n) for n in list(range(1, 10)) + list(range(11, 20)) + list(range(21, 30))]
PUNCTUATION = [("。", "."), ("，", ","), ("！", "!"), ("？", "?"), ("：", ":")]


def build_vocab():
    pieces = [(EOS, "", "</s>"), (UNK, "", "<unk>"), (EMPTY, "", "")]
    source_to_target = {EOS: EOS, UNK: EMPTY}
    next_id = 3
    for zh, en, glue in [(z, e, "\u2581") for z, e in WORDS] + [(z, e, "") for z, e in PUNCTUATION]:
        target = next_id
        pieces.append((target, "", glue + en.replace(" ", "\u2581")))
        next_id += 1
        # The same word at a word start (after the meta space) and inside a word.
        for src in ("\u2581" + zh, zh):
            pieces.append((next_id, "-1", src))
            source_to_target[next_id] = target
            next_id += 1
    table = np.full(next_id, EMPTY, dtype=np.int64)
    for src, tgt in source_to_target.items():
        table[src] = tgt
    return pieces, table


def encoder(table):
    one_hot = np.zeros(HIDDEN, dtype=np.float32)
    one_hot[0] = 1.0
    nodes = [
        helper.make_node("Gather", ["table", "input_ids"], ["target_ids"]),
        helper.make_node("Mul", ["target_ids", "attention_mask"], ["masked_ids"]),
        helper.make_node("Cast", ["masked_ids"], ["ids_float"], to=TensorProto.FLOAT),
        helper.make_node("Unsqueeze", ["ids_float", "axis2"], ["ids_column"]),
        helper.make_node("Mul", ["ids_column", "one_hot"], ["last_hidden_state"]),
    ]
    inits = [
        helper.make_tensor("table", TensorProto.INT64, table.shape, table),
        helper.make_tensor("axis2", TensorProto.INT64, [1], [2]),
        helper.make_tensor("one_hot", TensorProto.FLOAT, [HIDDEN], one_hot),
    ]
    graph = helper.make_graph(
        nodes, "encoder",
        [helper.make_tensor_value_info("input_ids", TensorProto.INT64, [1, "s"]),
         helper.make_tensor_value_info("attention_mask", TensorProto.INT64, [1, "s"])],
        [helper.make_tensor_value_info("last_hidden_state", TensorProto.FLOAT, [1, "s", HIDDEN])],
        inits)
    return graph


def decoder(vocab_size):
    cache = lambda layer, part, kind: "past_key_values.%d.%s.%s" % (layer, part, kind)
    present = lambda layer, part, kind: "present.%d.%s.%s" % (layer, part, kind)
    inputs = [
        helper.make_tensor_value_info("input_ids", TensorProto.INT64, [1, 1]),
        helper.make_tensor_value_info("encoder_hidden_states", TensorProto.FLOAT, [1, "s", HIDDEN]),
        helper.make_tensor_value_info("encoder_attention_mask", TensorProto.INT64, [1, "s"]),
        helper.make_tensor_value_info("use_cache_branch", TensorProto.BOOL, [1]),
    ]
    outputs = [helper.make_tensor_value_info("logits", TensorProto.FLOAT, [1, 1, vocab_size])]
    nodes = [
        # The step is the past length; the source position it reads is clamped to the end marker.
        helper.make_node("Shape", [cache(0, "decoder", "key")], ["past_shape"]),
        helper.make_node("Gather", ["past_shape", "two"], ["step"]),
        helper.make_node("Shape", ["encoder_hidden_states"], ["enc_shape"]),
        helper.make_node("Gather", ["enc_shape", "one"], ["source_length"]),
        helper.make_node("Min", ["step", "source_length"], ["position"]),
        helper.make_node("Gather", ["encoder_hidden_states", "zero"], ["ids_2d"], axis=2),
        helper.make_node("Reshape", ["ids_2d", "flat"], ["ids"]),
        helper.make_node("Concat", ["ids", "eos_float"], ["ids_padded"], axis=0),
        helper.make_node("Gather", ["ids_padded", "position"], ["target_float"]),
        helper.make_node("Cast", ["target_float"], ["target"], to=TensorProto.INT64),
        helper.make_node("OneHot", ["target", "depth", "on_off"], ["logits_flat"]),
        helper.make_node("Reshape", ["logits_flat", "logits_shape"], ["logits"]),
    ]
    for layer in range(LAYERS):
        for kind in ("key", "value"):
            inputs.append(helper.make_tensor_value_info(cache(layer, "decoder", kind), TensorProto.FLOAT, [1, HEADS, "p", HEAD_DIM]))
            inputs.append(helper.make_tensor_value_info(cache(layer, "encoder", kind), TensorProto.FLOAT, [1, HEADS, "e", HEAD_DIM]))
        for part in ("decoder", "encoder"):
            for kind in ("key", "value"):
                outputs.append(helper.make_tensor_value_info(present(layer, part, kind), TensorProto.FLOAT, [1, HEADS, None, HEAD_DIM]))
                if part == "decoder":
                    nodes.append(helper.make_node("Concat", [cache(layer, part, kind), "one_step"], [present(layer, part, kind)], axis=2))
                else:
                    nodes.append(helper.make_node("Identity", [cache(layer, part, kind)], [present(layer, part, kind)]))
    inits = [
        helper.make_tensor("two", TensorProto.INT64, [1], [2]),
        helper.make_tensor("one", TensorProto.INT64, [1], [1]),
        helper.make_tensor("zero", TensorProto.INT64, [], [0]),
        helper.make_tensor("flat", TensorProto.INT64, [1], [-1]),
        helper.make_tensor("eos_float", TensorProto.FLOAT, [1], [float(EOS)]),
        helper.make_tensor("depth", TensorProto.INT64, [], [vocab_size]),
        helper.make_tensor("on_off", TensorProto.FLOAT, [2], [0.0, 10.0]),
        helper.make_tensor("logits_shape", TensorProto.INT64, [3], [1, 1, vocab_size]),
        helper.make_tensor("one_step", TensorProto.FLOAT, [1, HEADS, 1, HEAD_DIM], np.zeros(HEADS * HEAD_DIM, dtype=np.float32)),
    ]
    return helper.make_graph(nodes, "decoder", inputs, outputs, inits)


def write_model(graph, path):
    model = helper.make_model(graph, opset_imports=[helper.make_opsetid("", 13)])
    model.ir_version = 8
    save(model, path)


def main(out_dir):
    os.makedirs(out_dir, exist_ok=True)
    pieces, table = build_vocab()
    with open(os.path.join(out_dir, "vocab.tsv"), "w", encoding="utf-8") as f:
        for piece_id, score, piece in pieces:
            f.write("%d\t%s\t%s\n" % (piece_id, score, piece))
    write_model(encoder(table), os.path.join(out_dir, "encoder_model_quantized.onnx"))
    write_model(decoder(len(table)), os.path.join(out_dir, "decoder_model_merged_quantized.onnx"))


if __name__ == "__main__":
    main(sys.argv[1])
