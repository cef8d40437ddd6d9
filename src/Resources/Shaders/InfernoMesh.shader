Shader "Inferno/Mesh" { }
