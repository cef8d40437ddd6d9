Shader "Inferno/Character" { }
