# Stand-in for an RF-DETR object detection model (the .onnx and its .json sidecar that
# Services/Detection loads). It keeps the contract RfDetrEngine, RfDetrPreprocessor and
# RfDetrPostprocessor read: input "input" float32 [1,3,64,64] normalised with the sidecar's
# mean/std; outputs "dets" [1,Q,4] (normalised cx, cy, w, h) and "labels" [1,Q,C] (logits,
# sigmoid per class). The picture is cut into a 4x4 grid, one query per cell: a cell where red
# stands out scores "person", green "car", blue "dog", so different pictures give different
# detections. Run with Debian's python3-onnx: /usr/bin/python3 make_model.py
import json
import os

import numpy as np
import onnx
from onnx import TensorProto, helper, numpy_helper

SIZE, GRID = 64, 4
CLASSES = {0: "person", 1: "car", 2: "dog"}          # one class of each group: People, Vehicles, Animals
MEAN, STD = [0.485, 0.456, 0.406], [0.229, 0.224, 0.225]
GAIN, BIAS = 12.0, -3.0                               # a pure colour scores ~1, grey ~0.05
Q, C = GRID * GRID, len(CLASSES)

# Cell boxes, row by row (query q = row * GRID + col), a little smaller than the cell.
cell = 1.0 / GRID
boxes = np.array([[[(c + 0.5) * cell, (r + 0.5) * cell, cell * 0.8, cell * 0.8]
                   for r in range(GRID) for c in range(GRID)]], dtype=np.float32)
# logit_c = GAIN * (channel c - mean of the other two) + BIAS, as a 1x1 convolution.
weights = GAIN * (np.eye(3) * 1.5 - 0.5)

init = [
    numpy_helper.from_array(np.array(STD, np.float32).reshape(1, 3, 1, 1), "std"),
    numpy_helper.from_array(np.array(MEAN, np.float32).reshape(1, 3, 1, 1), "mean"),
    numpy_helper.from_array(weights.astype(np.float32).reshape(C, 3, 1, 1), "w"),
    numpy_helper.from_array(np.full(C, BIAS, np.float32), "b"),
    numpy_helper.from_array(np.array([1, C, Q], np.int64), "shape"),
    numpy_helper.from_array(boxes, "boxes"),
]
k = SIZE // GRID
nodes = [
    helper.make_node("AveragePool", ["input"], ["pooled"], kernel_shape=[k, k], strides=[k, k]),
    helper.make_node("Mul", ["pooled", "std"], ["scaled"]),
    helper.make_node("Add", ["scaled", "mean"], ["rgb"]),                 # back to 0..1 per channel
    helper.make_node("Conv", ["rgb", "w", "b"], ["cells"]),                # [1,C,GRID,GRID]
    helper.make_node("Reshape", ["cells", "shape"], ["flat"]),             # [1,C,Q]
    helper.make_node("Transpose", ["flat"], ["labels"], perm=[0, 2, 1]),   # [1,Q,C]
    helper.make_node("Identity", ["boxes"], ["dets"]),
]
graph = helper.make_graph(
    nodes, "stub-detector",
    [helper.make_tensor_value_info("input", TensorProto.FLOAT, [1, 3, SIZE, SIZE])],
    [helper.make_tensor_value_info("dets", TensorProto.FLOAT, [1, Q, 4]),
     helper.make_tensor_value_info("labels", TensorProto.FLOAT, [1, Q, C])],
    init)
model = helper.make_model(graph, opset_imports=[helper.make_opsetid("", 13)], producer_name="cyrerix-stub")
model.ir_version = 8
onnx.checker.check_model(model)

here = os.path.dirname(os.path.abspath(__file__))
onnx.save(model, os.path.join(here, "stub-detector.onnx"))
with open(os.path.join(here, "stub-detector.json"), "w") as f:
    json.dump({"modelId": "stub-detector", "inputName": "input", "inputWidth": SIZE, "inputHeight": SIZE,
               "outputs": {"boxes": "dets", "logits": "labels"}, "mean": MEAN, "std": STD,
               "classes": {str(i): n for i, n in CLASSES.items()}}, f, indent=2)
    f.write("\n")
