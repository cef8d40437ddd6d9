Shader "Inferno/Additive" { }
